using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class LighterTests : WorldTest
{
    private const string Request = "DA_LighterPieceRequest";

    private static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void TankTopsUpBurnersInRangeEmptiestFirst()
    {
        // Round one: the near hearth is alone in range and takes all 10.
        Play("place DA_Lighter 0 0", "place hearth 3 0", "place hearth 30 0", "put 1 Wood 10", "wait 12");
        Assert.Contains("Fuel 10/20", Play("show 2"));

        string hover = Play("place piece_oven 0 3", "hover 1");
        Assert.Contains("Fires tended: 2 · within 10 m", hover);
        Assert.Contains("Needs: Wood", hover);

        // Round two: 12 in stock, the empty oven (0/10) goes before the half-full hearth (10/20).
        Play("put 1 Wood 12", "wait 12");
        Assert.Contains("Fuel 10/10", Play("show 4"));
        Assert.Contains("Fuel 12/20", Play("show 2"));
        Assert.Contains("Fuel 0/20", Play("show 3"));
        // 22 went in, 10 + 12 reached the burners: the tank lost exactly that.
        Assert.Contains("Lighter (8x2): empty", Play("show 1"));
    }

    [Fact]
    public void OnlyWholeUnitsOfRoomAreFilled()
    {
        Play("place DA_Lighter 0 0");
        GameObject partial = Place("hearth", 3, 0);
        GameObject overfull = Place("piece_oven", 0, 3);
        GameObject unlit = Place("hearth", -3, 0);
        Zdo(partial).Set(ZDOVars.s_fuel, 17.4f);   // room 2.6: 2 whole units
        Zdo(overfull).Set(ZDOVars.s_fuel, 10.5f);  // above its max of 10: none
        Zdo(unlit).Set(ZDOVars.s_state, 0);        // a hearth accepts only in state 1

        Play("put 1 Wood 10", "wait 12");

        Assert.Equal(19.4f, Zdo(partial).GetFloat(ZDOVars.s_fuel), 3);
        Assert.Equal(10.5f, Zdo(overfull).GetFloat(ZDOVars.s_fuel), 3);
        Assert.Equal(0f, Zdo(unlit).GetFloat(ZDOVars.s_fuel), 3);
        Assert.Contains("Wood x8", Play("show 1"));
    }

    [Fact]
    public void BurnerThatThrowsGetsItsFuelBackIntoTheTank()
    {
        Play("place DA_Lighter 0 0", "place hearth 3 0");
        // A cooking station without its fuel-added effect throws inside FuelBurners.Add.
        Place("piece_oven", 0, 3).GetComponent<CookingStation>().m_fuelAddedEffects = null;

        Play("put 1 Wood 30", "wait 12");

        // 30 in, 20 to the hearth, the oven's 10 taken and put back.
        Assert.Contains("Fuel 20/20", Play("show 2"));
        Assert.Contains("Wood x10", Play("show 1"));
    }

    [Fact]
    public void SettingsStopFeeding()
    {
        Play("place DA_Lighter 0 0", "place hearth 3 0", "place piece_oven 0 3", "put 1 Wood 30",
             "set LighterEnabled false", "wait 12");
        Assert.Contains("The Lighter is switched off.", Play("hover 1"));
        Assert.Contains("Fuel 0/20", Play("show 2"));
        Assert.Contains("Wood x30", Play("show 1"));

        // Ignored prefab names are trimmed and compared without case.
        Set("LighterIgnoredPieces", " Hearth , ");
        Play("set LighterEnabled true", "wait 12");
        Assert.Contains("Fires tended: 1", Play("hover 1"));
        Assert.Contains("Fuel 0/20", Play("show 2"));
        Assert.Contains("Fuel 10/10", Play("show 3"));
        Assert.Contains("Wood x20", Play("show 1"));
    }

    [Fact]
    public void BurnerOwnedElsewhereGetsARequestNotFuel()
    {
        Play("place DA_Lighter 0 0");
        GameObject hearth = Place("hearth", 3, 0);
        Zdo(hearth).SetOwner(2);

        Play("put 1 Wood 10", "wait 12");

        Assert.Equal(0f, Zdo(hearth).GetFloat(ZDOVars.s_fuel), 3);
        Assert.Contains("Wood x10", Play("show 1"));
        ZRoutedRpc.Message sent = ZRoutedRpc.instance.Outbox.First(m => m.Method == Request);
        Assert.Equal(2L, sent.Target);
        sent.Parameters.SetPos(0);
        Assert.Equal(Zdo(hearth).m_uid, sent.Parameters.ReadZDOID());
    }

    [Fact]
    public void HandoverKeepsAPieceFedHereAndHandsOverOneThatIsNot()
    {
        Play("place DA_Lighter 0 0", "put 1 Wood 10");
        ZDO near = Zdo(Place("hearth", 3, 0));
        ZDO far = Zdo(Place("hearth", 30, 0));

        ZRoutedRpc.instance.DeliverFrom(2, Request, near.m_uid);
        ZRoutedRpc.instance.DeliverFrom(2, Request, far.m_uid);

        Assert.True(near.IsOwner());
        Assert.Equal(2L, far.GetOwner());
        // The data goes to the new owner before ownership moves.
        Assert.Equal(new[] { (2L, far.m_uid) }, ZDOMan.instance.SentTo);
    }
}
