// Stand-in for DevOne.Security.Cryptography.BCrypt (an old BCrypt port no registry serves): its
// BCryptHelper hands on to BCrypt.Net-Next, which implements the same algorithm.
namespace DevOne.Security.Cryptography.BCrypt
{
    public static class BCryptHelper
    {
        public static string GenerateSalt(int logRounds) => global::BCrypt.Net.BCrypt.GenerateSalt(logRounds);
        public static string HashPassword(string password, string salt) => global::BCrypt.Net.BCrypt.HashPassword(password, salt);
    }
}
