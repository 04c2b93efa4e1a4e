/*
 * Models the header of a token and turns it into a dictionary for serialization.
 */
using System.Collections.Generic;

namespace LandeRen.Foundation.Security.JWT {

    public class JWTHeader {
        public string tid { get; set; }
        public string kid { get; set; }
        public long? ver { get; set; }
        public string typ { get; set; }
        public string alg { get; set; }
        public string enc { get; set; }
        public List<string> x5c { get; set; }

        public bool? edc_act { get; set; }

        /// <summary>
        /// Adds only the fields that are set, under keys equal to the property names, in a sorted
        /// dictionary so the output order doesn't depend on insertion; e.g. with just alg and typ
        /// set the result has those two entries, alg first.
        /// </summary>
        public IDictionary<string, object> CreateHeader()
        {
            SortedDictionary<string, object> d = new SortedDictionary<string, object>();
            if (null != this.kid)
            {
                d["kid"] = kid;
            }
            if (null != this.ver)
            {
                d["ver"] = ver;
            }
            if (null != this.tid)
            {
                d["tid"] = tid;
            }
            if (null != this.typ)
            {
                d["typ"] = typ;
            }
            if (null != this.alg)
            {
                d["alg"] = alg;
            }
            if (null != this.enc)
            {
                d["enc"] = enc;
            }
            if (null != this.edc_act)
            {
                d["edc_act"] = edc_act;
            }
            if (null != this.x5c)
            {
                d["x5c"] = x5c;
            }

            return d;
        }
    }
}
