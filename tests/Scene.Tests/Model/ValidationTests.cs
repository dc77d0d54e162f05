using Scene.Model.Validations;
using Xunit;
using Zalritia.Common;

namespace Scene.Tests.Model
{
    public class ValidationTests
    {
        public ValidationTests()
        {
            // Resources registered as AddResourcesTask does; the messages come from ValidationTexts.resx.
            TestRoot.Ensure();
        }

        /// <summary>
        /// The sign-in and re-auth views: the e-mail goes through Validate when it is set
        /// (ViewModelBase.Set), the password through Check (LoginViewModel.ValidatePassword); an
        /// error shows the exception's message, a good value shows none.
        /// </summary>
        private static string MessageOf(string field, string value)
        {
            try
            {
                if (field == "Email")
                {
                    UserValidation.Email.Validate(value);
                }
                else
                {
                    UserValidation.Password.Check(value);
                }
                return null;
            }
            catch (UserException e)
            {
                return e.Message;
            }
        }

        private static readonly string LongEmail = new string('a', 251) + "@b.com";

        public static TheoryData<string, string, string> Cases = new TheoryData<string, string, string>
        {
            { "Email", "", "Enter your email address." },
            { "Email", "   ", "Enter your email address." },
            { "Email", LongEmail, "The email address \"" + LongEmail + "\" is not valid. The text must be at most 256 characters long." },
            { "Email", "a@b.c", null },
            { "Email", "  user@example.com  ", null },
            { "Password", "", "Enter your password." },
            { "Password", "Short1!", "The password is not valid. The text must be at least 8 characters long." },
            { "Password", "pass word12", @"The password is not valid. The text does not match the required pattern: ^[\u0021-\u007e]+$" },
            { "Password", "パスワード12345", "The password is not valid. Use only ASCII characters." },
            { "Password", "Secret#2024", null },
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void UserValidator_GivesItsValidationText_OrNullForAGoodValue(string field, string value, string expected)
        {
            Assert.Equal(expected, MessageOf(field, value));
        }
    }
}
