/*
 * Builds an HTTP Basic Authorization header value by joining username and password with a colon,
 * UTF-8 encoding them, and Base64 encoding the result.
 */
using System;
using System.Text;
namespace Updater
{
    public class BasicAuthentication
    {
        string Username { get; }
        string Password { get; }

        public BasicAuthentication(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public override string ToString()
        {
            string value = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
            return "Basic " + value;
        }
    }
}
