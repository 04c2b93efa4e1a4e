/*
 * Wraps a service name string, which ToString returns unchanged; the value is not checked.
 */
namespace LandeRen.Foundation.Common
{
    public class ServiceId
    {
        public ServiceId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }
}
