using System.ComponentModel;
using Scene.ViewModels.Initial.Login;
using Xunit;

namespace Scene.Tests.ViewModels
{
    public class LoginRuleTests
    {
        public LoginRuleTests()
        {
            // Resources registered as AddResourcesTask does; the messages come from ValidationTexts.resx.
            TestRoot.Ensure();
        }

        /// <summary>
        /// The sign-in view's own rules (the re-auth view's are the same): the e-mail is checked
        /// when it is set and its error is the view model's error for "Email"; the password is
        /// checked as the user types (ValidatePassword). A good value gives no message.
        /// </summary>
        private static string MessageOf(string field, string value)
        {
            var vm = new LoginViewModel();
            if (field == "Email")
            {
                vm.Email = value;
                return ((IDataErrorInfo)vm)["Email"];
            }
            return vm.ValidatePassword(value);
        }

        private static readonly string LongEmail = new string('a', 251) + "@b.com";

        public static TheoryData<string, string, string> Cases = new TheoryData<string, string, string>
        {
            { "Email", "", "Enter your email address." },
            { "Email", "   ", "Enter your email address." },
            { "Email", LongEmail, "The email address \"" + LongEmail + "\" is not valid. The text must be at most 256 characters long." },
            { "Email", "a@b.c", null },
            { "Password", "", "Enter your password." },
            { "Password", "Short1!", "The password is not valid. The text must be at least 8 characters long." },
            { "Password", "pass word12", @"The password is not valid. The text does not match the required pattern: ^[\u0021-\u007e]+$" },
            { "Password", "パスワード12345", "The password is not valid. Use only ASCII characters." },
            { "Password", "Secret#2024", null },
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void SignInRules_GiveTheValidationText_OrNullForAGoodValue(string field, string value, string expected)
        {
            Assert.Equal(expected, MessageOf(field, value));
        }
    }
}
