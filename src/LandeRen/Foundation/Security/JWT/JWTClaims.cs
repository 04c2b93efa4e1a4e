/*
 * Holds the claim set of a token as nullable properties, fills the subject, issuer, audience and
 * time claims from identities, and flattens the set into a name-sorted dictionary holding only the
 * values that are set. The audience may hold a JSON array or a single value, and AudienceList
 * reads it either way. Separate classes model an older claim layout whose cnf claim carries a key
 * with its certificate chain.
 */
using System.Collections.Generic;
using System.Json;
using System.Reflection;

namespace LandeRen.Foundation.Security.JWT {

    public class JWTClaims
    {

        public string aud { get; set; }
        public string iss { get; set; }
        public string sub { get; set; }
        public long? iat { get; set; }
        public long? nbf { get; set; }
        public long? exp { get; set; }
        public int? ver { get; set; }
        public string edc_jwe { get; set; }
        public bool? edc_act { get; set; }
        public string rid { get; set; }
        public string tid { get; set; }
        public string rsid { get; set; }
        public string ot { get; set; }
        

        /// <summary>
        /// Mutates this instance and returns it for chaining. iat and nbf both get the current Unix
        /// time and exp adds expseconds; e.g. now 1000 with expseconds 30 gives exp 1030. A null
        /// identity leaves its claim null, so ToDictionaryNoNulls drops it.
        /// </summary>
        public JWTClaims CreateCommon(JWTIdentity audience, JWTIdentity subject, JWTIdentity issuer, int expseconds)
        {
            var dt = System.DateTimeOffset.Now;

            iss = issuer?.UPN;
            sub = subject?.UPN;
            aud = audience?.FQDN;
            
            this.iat = dt.ToUnixTimeSeconds();
            this.nbf = dt.ToUnixTimeSeconds();
            this.exp = dt.AddSeconds(expseconds).ToUnixTimeSeconds();    /* current time + validity pariod */

            return this;
        }

        public List<string> AudienceList
        {
            get
            {
                var lst = new List<string>();
                // If aud parses as a JSON array, each element becomes an entry; any failure in
                // parsing, iterating or casting instead yields aud itself as the only entry, e.g.
                // "host" gives ["host"].
                try
                {
                    foreach (var item in JsonValue.Parse(aud))
                    {
                        lst.Add((string)item);
                    }
                }
                catch (System.Exception)
                {
                   lst.Add(aud);
                }
                return lst;
            }
        }


        /// <summary>
        /// Reflects JWTClaims rather than the runtime type. The computed AudienceList has no setter
        /// and is left out.
        /// </summary>
        public virtual IDictionary<string, object> ToDictionaryNoNulls()
        {
            IDictionary<string, object> d = new SortedDictionary<string, object>();

            foreach (PropertyInfo prop in typeof(JWTClaims).GetProperties())
            {
                var val = prop.GetValue(this);
                // Unset claims are left out rather than written as nulls.
                if (val != null && prop.CanWrite)
                {
                    d.Add(prop.Name, val);
                }
            }
            return d;
        }
    }
    

    public class JWTLegacyClaims
    {
        public string sub { get; set; }
        public string name { get; set; }
        public string iss { get; set; }
        public string time { get; set; }
        public string counter { get; set; }
        public string serial_number { get; set; }

        public Cnf cnf { get; set; }
    }


    public class Jwk
    {
        public string kty { get; set; }
        public string kid { get; set; }

        public string e { get; set; }
        public string n { get; set; }

        public List<string> x5c { get; set; }

        /// <summary>
        /// Builds a new collection on each read; each x5c entry must be standard base64 (not
        /// base64url) certificate data.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection x509CertificateChain
        {
            get
            {
                var col = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
                foreach (var item in x5c)
                {
                    col.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Convert.FromBase64String(item)));
                }
                return col;
            }
        }
    }

    public class Cnf
    {
        public Jwk jwk { get; set; }
    }
}
