/*
 * Supplies the context each new GLog copies into its Source, Descriminator and message.
 */
namespace Melrinix.Logger.Models
{
    public interface IMessageDetails
    {
        string GetDescriminator();
        string GetSource();
        string GetVersion();

        string GetCompanyName();
        string GetLoggedUser();
        string GetBusinessId();
        bool GetIsMain();
    }
}
