/*
 * Groups one cell's UI references: Root and Lit objects, two images, label, tooltip.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergerAutomation;

internal class FilterCell
{
    internal GameObject Root, Lit;
    internal Image Icon, Second;
    internal TMP_Text Label;
    internal UITooltip Tooltip;
}
