// Stand-in for the SafeGuard cloud SDK: the cloud account service (POST /login/...).
using System.Text.RegularExpressions;
using SGAzure.WebAPI;

namespace SGAzure
{
    public static class LoginManager
    {
        private const string NOT_REACHABLE = "Cloud service not reachable";

        public class LoginCredential
        {
            public string EmailAddress { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;

            public bool Validate(ref string message)
            {
                message = !IsValidEmail(EmailAddress) ? "eMail Invalid" : string.IsNullOrWhiteSpace(Password) || Password.Length < 6 ? "Invalid Password" : string.Empty;
                return message.Length == 0;
            }

            public static bool IsValidEmail(string email)
            {
                return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            }
        }

        public class AuthorizeResult
        {
            public bool IsAuthorized { get; set; }
            public string UserKey { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>POST /login/authorize {EmailAddress, Password}</summary>
        public static async Task<AuthorizeResult> AuthorizeAsync(string email, string password)
        {
            var result = await Common.CloudAsync<AuthorizeResult>(HttpMethod.Post, "/login/authorize", new LoginCredential { EmailAddress = email, Password = password });
            return result ?? new AuthorizeResult { IsAuthorized = false, Message = NOT_REACHABLE };
        }

        /// <summary>POST /login/delete {EmailAddress}: true when deleted</summary>
        public static Task<bool> DeleteAsync(string email)
        {
            return Common.CloudAsync<bool>(HttpMethod.Post, "/login/delete", new LoginCredential { EmailAddress = email });
        }

        /// <summary>POST /login/reset {EmailAddress}: removes the account so it can be created again</summary>
        public static async Task ResetEmailAsync(string email)
        {
            await Common.CloudAsync<string>(HttpMethod.Post, "/login/reset", new LoginCredential { EmailAddress = email });
        }

        /// <summary>POST /login/add {EmailAddress, Password, VerificationCode, SubmittedCode}: "" on success, else the error text</summary>
        public static async Task<string> AddNewAsync(LoginCredential cred, string verificationCode, string userSubmittedCode)
        {
            var body = new { cred.EmailAddress, cred.Password, VerificationCode = verificationCode, SubmittedCode = userSubmittedCode };
            return await Common.CloudAsync<string>(HttpMethod.Post, "/login/add", body) ?? NOT_REACHABLE;
        }

        /// <summary>POST /login/verification {EmailAddress}: the code that was sent, "" on failure</summary>
        public static async Task<string> SendVerificationEmailAsync(string email)
        {
            return await Common.CloudAsync<string>(HttpMethod.Post, "/login/verification", new LoginCredential { EmailAddress = email }) ?? string.Empty;
        }
    }
}
