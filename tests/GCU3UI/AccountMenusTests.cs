using System.Reflection;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using TMPro;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The account (MyDorvolia) flow of the title screen after press start: the platform's automatic sign-in is
    /// refused (no store client is signed in), so the e-mail menu shows; an e-mail left empty shows the format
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
        /// A typed address goes to the account server (the stand-in on this machine): it checks the address and, holding
        /// no account, finds it free, so the flow goes on to a new account's date of birth.
        /// </summary>
        [Fact]
        public void TypedEmailIsCheckedByTheServerAndLeadsToANewAccount()
        {
            using var run = new TitleScreenRun();
            run.Gamepad("start");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null));
            MyDorvoliaEmailMenu menu = run.Focused<MyDorvoliaEmailMenu>();
            var field = (TMP_InputField)Field(menu, "_emailInputField");
            // The address is typed into the field while it is edited (the keyboard stand-in types no text).
            run.Key("enter");
            field.text = "driver@example.com";
            run.Key("enter");
            Assert.False(((TextMeshProUGUI)Field(menu, "_errorText")).enabled);

            run.Key("downArrow");
            run.Key("enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaNewAccountDateOfBirthMenu>() != null, 3000));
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
