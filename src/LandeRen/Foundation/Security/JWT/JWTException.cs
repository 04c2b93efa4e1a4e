/*
 * Carries an HRESULT error code plus a bag of named properties, added fluently with Set and read
 * back typed with Get, and renders both in ToString.
 */
using LandeRen.Foundation.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LandeRen.Foundation.Security.JWT
{
    public class JWTException : FoundationException {
        private readonly HRESULT errorCode;
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Calls the base constructor without a message.
        /// </summary>
        public JWTException(HRESULT hResult) {
            errorCode = hResult;
        }

        public JWTException(HRESULT hResult, Exception exception) : base(string.Format("ErrorCode {0}", hResult.ErrorCode), exception) {
            errorCode = hResult;
        }

        public JWTException(HRESULT hRESULT, string message) : base(message) {
            errorCode = hRESULT;
        }

        public JWTException(HRESULT hRESULT, string message, Exception cause) : base(message, cause) {
            errorCode = hRESULT;
        }

        public HRESULT ErrorCode {
            get {
                return errorCode;
            }
        }

        public Dictionary<string, object> getProperties {
            get {
                return properties;
            }
        }

        public T Get<T>(string name) {
            // Throws KeyNotFoundException for an unknown name and InvalidCastException if the
            // stored value isn't a T.
            return (T)properties[name];
        }

        /// <summary>
        /// Uses Add, so setting a name twice throws; returns this for chaining, e.g. new
        /// JWTException(code).Set("kid", kid).
        /// </summary>
        public JWTException Set(string name, object value) {
            properties.Add(name, value);
            return this;
        }

        public override string ToString() {
            // The code prints as eight uppercase hex digits, e.g. 5 becomes 0x00000005, then its
            // name; properties follow as key=value pairs, null shown as <null>.
            var message = new StringBuilder(GetType().Name + string.Format(" 0x{0:X08} {1} ", errorCode.ErrorCode, errorCode.Name));
            if (properties.Count > 0) {
                message.Append(" { ");
                properties.ToList().ForEach(pair => message.Append(pair.Key + "=" + (pair.Value == null ? "<null>" : pair.Value.ToString()) + ", "));
                message.Append(" }");
            }
            return message.ToString();
        }
    }
}
