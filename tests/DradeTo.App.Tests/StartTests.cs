/*
 * Tests localization lookups, language saving, Session role gates and sign-out. Strings.Get must
 * fall back to English and then to the key itself, and a row is injected into its private M table
 * by reflection to test short and blank rows. LocalizationManager must refuse unlisted codes
 * without raising anything, and it must save a choice that a second instance reads in Init.
 * RoleGates and SignOut leave Session.Me null afterwards, because Session is process-wide.
 */
using System.Reflection;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Tests;

public class StartTests
{
    [Fact]
    public void Strings_FallBackToEnglishOrTheKey()
    {
        Assert.Equal("Flug abbrechen", Strings.Get("de", "ops_cancel_flight"));
        Assert.Equal("no_such_key", Strings.Get("de", "no_such_key"));
        Assert.Equal(Strings.Get("en", "ops_cancel_flight"), Strings.Get("xx", "ops_cancel_flight"));

        // rows may stop early or leave a language blank
        var m = (Dictionary<string, string[]>)typeof(Strings).GetField("M", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The row has three entries with the second left blank: tr and ru both resolve to the
        // first, while es gets the third.
        m["test_short"] = ["Short", "", "Corto"];
        Assert.Equal("Short", Strings.Get("tr", "test_short"));
        Assert.Equal("Corto", Strings.Get("es", "test_short"));
        Assert.Equal("Short", Strings.Get("ru", "test_short"));
    }

    [Fact]
    public void SetLanguage_IsSavedRaisesItemsAndRefusesUnlisted()
    {
        var lm = new LocalizationManager();
        var raised = new List<string?>();
        lm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        lm.SetLanguage("zz");
        Assert.Equal("en", lm.Language);
        Assert.Empty(raised);

        lm.SetLanguage("fr");
        // "Item[]" is the property name that signals a change to the indexer, so bound lookups
        // refresh.
        Assert.Equal("Item[]", raised[0]);
        Assert.Equal("Déconnexion", lm["common_signout"]);

        // A fresh manager reading "fr" shows the choice was saved and not merely held in memory.
        var next = new LocalizationManager();
        next.Init();
        Assert.Equal("fr", next.Language);
    }

    [Theory]
    [InlineData("admin", true, true, true, true)]
    [InlineData("fleet", false, true, false, true)]
    [InlineData("dispatch", false, false, true, true)]
    [InlineData("pilot", false, false, false, false)]
    [InlineData("Admin", false, false, false, false)]
    [InlineData(null, false, false, false, false)]
    public void RoleGates(string? role, bool admin, bool fleet, bool dispatch, bool review)
    {
        // The role match is case-sensitive, so "Admin" gets no rights, and a missing membership
        // gets none.
        Session.Me = new MeResponse { Membership = role is null ? null : new MembershipItemDto { Role = role } };
        Assert.Equal((admin, fleet, dispatch, review), (Session.IsAdmin, Session.CanFleet, Session.CanDispatch, Session.CanReview));
        Session.Me = null;
    }

    [Fact]
    public void SignOut_ForgetsTheSavedToken()
    {
        // Both the saved token and the in-memory session are set, so the test checks that SignOut
        // clears the stored copy too.
        TokenStore.Save("abc");
        Session.Token = "abc";
        Session.Me = new MeResponse();
        Assert.Equal("abc", TokenStore.Load());

        Session.SignOut();
        Assert.Null(Session.Token);
        Assert.Null(Session.Me);
        Assert.Null(TokenStore.Load());
    }
}
