/*
 * Carries the SMTP settings used by Email.Send; an empty UserName means no credentials are sent.
 */
namespace ZenlaNia.Garvetro.DbServer.Management
{
    public class EmailProvider
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
}
