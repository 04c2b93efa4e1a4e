/*
 * Gives a service's application name, the first label of its identity names.
 */
namespace LandeRen.Foundation.Web
{
    public interface IServiceType
    {
        string AppName { get; }
    }
}
