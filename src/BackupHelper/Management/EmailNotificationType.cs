/*
 * Lists the email notification levels that a database entry can select.
 */
namespace ZenlaNia.Garvetro.DbServer.Management
{
    public enum EmailNotificationType
    {
        Disabled,
        OnlyFailedBackups,
        SuccessAndFailedBackups
    }
}
