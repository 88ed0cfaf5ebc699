/*
 * Plays a one-off visual line between two points, scaling an instance of a template and destroying
 * it after the given time. Register supplies the template from the asset bundle and adds it to
 * Jotunn's prefab manager. Otherwise Template borrows the connection effect of the vanilla
 * workbench extension, found once the scene is loaded.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DvergerAutomation
{
    // A short-lived beam stretched between two points. Uses the bundle's prefab when one was
    // registered, otherwise the workbench extension's connection effect.
    internal static class RetrievalBeam
    {
        internal const string PrefabName = "DA_RetrievalBeam";
        private static GameObject prefab;
        private static GameObject fallback;

        internal static void Register(GameObject bundlePrefab)
        {
            if (bundlePrefab == null) return;
            prefab = bundlePrefab;
            // Registers the bundle prefab with Jotunn's prefab manager.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(bundlePrefab, true));
        }

        internal static void Play(Vector3 from, Vector3 to, float seconds)
        {
            GameObject template = Template();
            if (template == null) return;
            Vector3 span = to - from;
            float length = span.magnitude;
            // Spans under 0.1 are skipped, which also keeps the division by length below away from
            // zero.
            if (length < 0.1f) return;
            GameObject beam = UnityEngine.Object.Instantiate(template, from, Quaternion.LookRotation(span / length));
            // Only local z is stretched to the distance between the points. X and y stay at 1.
            beam.transform.localScale = new Vector3(1f, 1f, length);
            UnityEngine.Object.Destroy(beam, seconds);
        }

        private static GameObject Template()
        {
            if (prefab != null) return prefab;
            // Looked up lazily once ZNetScene exists. If the lookup finds nothing, it is tried
            // again on later calls.
            if (fallback == null && ZNetScene.instance != null)
            {
                GameObject extension = ZNetScene.instance.GetPrefab("piece_workbench_ext1");
                StationExtension station = extension != null ? extension.GetComponent<StationExtension>() : null;
                fallback = station != null ? station.m_connectionPrefab : null;
            }
            return fallback;
        }
    }
}
