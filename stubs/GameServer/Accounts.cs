// Stand-in for the game's server: its account store. In memory only; gone when the server stops.
using System.Security.Cryptography;

namespace Selbevan.GameServer
{
    /// <summary>One account of the stand-in server.</summary>
    public class Account
    {
        public long Id;
        public string Username = "";
        public string DisplayName = "";
        public string FactionId = "";
        public bool IsDemo;
        public bool IsStaff;
        public bool OnboardingDismissed;
        public string Password = "";
        public string Email = "";
    }

    /// <summary>The accounts and session tokens. One staff account, "admin" with the password "admin", is there
    /// from the start.</summary>
    public static class Accounts
    {
        static readonly object gate = new object();
        static readonly List<Account> all = new List<Account>();
        static readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        static long nextId;

        /// <summary>Forget everything but the staff account.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                all.Clear();
                tokens.Clear();
                nextId = 1;
                Create("admin", "admin", "", false).IsStaff = true;
            }
        }

        public static Account Create(string username, string password, string email, bool demo)
        {
            lock (gate)
            {
                var account = new Account
                {
                    Id = nextId++, Username = username, DisplayName = username,
                    Password = password, Email = email ?? "", IsDemo = demo
                };
                all.Add(account);
                return account;
            }
        }

        public static Account ByName(string username)
        {
            lock (gate) return all.Find(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        public static Account ByEmail(string email)
        {
            lock (gate) return all.Find(a => a.Email.Length > 0 && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The account a session token belongs to, or null.</summary>
        public static Account ByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate) return tokens.TryGetValue(token, out Account account) ? account : null;
        }

        /// <summary>A new session token for the account.</summary>
        public static string Issue(Account account)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (gate) tokens[token] = account;
            return token;
        }
    }
}
