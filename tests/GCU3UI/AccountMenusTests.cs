using System.Linq;
using System.Reflection;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using TMPro;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The account (MyDorvolia) flow of the title screen after press start: the platform's automatic sign-in sends no
    /// request (no Steam ticket), so the e-mail menu shows; an e-mail left empty shows the format
    /// error and keeps continue disabled; skip ends the flow, which is saved as shown.
    /// </summary>
    [Collection("Engine")]
    public class AccountMenusTests
    {
        [Fact]
        public void EmptyEmailIsRefusedThenSkipEndsTheFlow()
        {
            using var run = new TitleScreenRun();
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null));
            MyDorvoliaEmailMenu menu = run.Focused<MyDorvoliaEmailMenu>();
            var error = (TextMeshProUGUI)Field(menu, "_errorText");
            Assert.False(error.enabled);

            // Enter on the field starts the edit, a second Enter ends it with the field still empty.
            run.Key("enter");
            run.Key("enter");
            Assert.True(error.enabled);
            Assert.Same(menu, run.Focused<MyDorvoliaEmailMenu>());

            // Down twice to skip, which ends the flow (saved as shown); the title menu shows.
            run.Key("downArrow");
            run.Key("downArrow");
            Assert.Equal("skipButton", TitleScreenMenusTests.Selected().name);
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() == null && run.Focused<TitleScreenMenu>() != null));
            Assert.True(GCU3.Save.GCU3SaveStrategy.Instance.GetModule<MyDorvoliaSaveModule>().HasDisplayedMyDorvoliaWindow());
            Assert.Empty(run.Exceptions);
        }

        /// <summary>
        /// account-new.txt: a malformed e-mail refused, then an address that the account server finds free; the new
        /// account's menus typed into in turn; the server refuses the creation, the terms show again (no e-mail check),
        /// back to the e-mail menu, skip ends the flow.
        /// </summary>
        [Fact]
        public void NewAccountMenusLeadToTheRefusedCreationThenBackToTheTerms()
        {
            using var run = new TitleScreenRun();
            run.Play("account-new.txt");
            string[] menus = { nameof(MyDorvoliaEmailMenu), nameof(MyDorvoliaNewAccountDateOfBirthMenu), nameof(MyDorvoliaNewAccountUsernameMenu),
                nameof(MyDorvoliaNewAccountPasswordMenu), nameof(MyDorvoliaTermsAndConditionMenu), nameof(MyDorvoliaVerifyEmailMenu), nameof(TitleScreenMenu) };
            Assert.Equal(new[] { menus[0], menus[1], menus[2], menus[3], menus[4], menus[4], menus[3], menus[2], menus[1], menus[0], menus[6] },
                run.Contexts.Where(menus.Contains));
            Assert.NotNull(run.Focused<TitleScreenMenu>());
            Assert.Empty(run.Exceptions);
        }

        internal static object Field(object target, string name)
        {
            for (System.Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            return null;
        }
    }
}
