/*
 * Bundles the settings a token operation needs: the local identity, locations of the secret, key
 * store and trust store, the lifetime and clock skew allowances in seconds, a salt provider, and
 * the identity sets allowed as issuer, subject and audience.
 */
using System;
using System.Collections.Generic;

namespace LandeRen.Foundation.Security.JWT
{
    public class JWTContext : IJWTContext {
        /// <summary>
        /// Lifetime and skew both default to 30 seconds.
        /// </summary>
        public int ValidForSeconds { get; set; } = 30;
        public int MaxClockScew { get; set; } = 30;
        public JWTSaltProvider SaltProvider { get; set; } = new SaltProvider();


        /// <summary>
        /// Leaves the issuer and subject sets null and starts the audience set with only this
        /// identity.
        /// </summary>
        public JWTContext(JWTIdentity identity, Uri secretURI, Uri keyStoreURI, Uri trustStoreURI, bool selfSignedValidityCheck)
            : this(identity, secretURI, keyStoreURI, trustStoreURI,  selfSignedValidityCheck, null, null, new HashSet<JWTIdentity>()) {

            AuthorizedAudience.Add(identity);
        }



        /// <summary>
        /// Stores the given sets by reference, so later changes by the caller show through this
        /// context.
        /// </summary>
        public JWTContext(JWTIdentity identity, Uri secretURI, Uri keystoreURI, Uri truststoreURI, bool selfSignedValidityCheck, HashSet<JWTIdentity> authorizedIssuer, HashSet<JWTIdentity> authorizedSubject, HashSet<JWTIdentity> authorizedAudience) {
            Identity = identity;
            SecretUri = secretURI;

            KeyStoreUri = keystoreURI;
            TrustStoreUri = truststoreURI;
            IsSelfSignedValidityCheck = selfSignedValidityCheck;
            
            AuthorizedIssuer = authorizedIssuer;
            AuthorizedSubject = authorizedSubject;
            AuthorizedAudience = authorizedAudience;
        }

        public JWTIdentity Identity { get; }
        public Uri SecretUri { get; }
        public Uri KeyStoreUri { get; }
        public Uri TrustStoreUri { get; }
        
        public HashSet<JWTIdentity> AuthorizedIssuer { get; }
        public HashSet<JWTIdentity> AuthorizedSubject { get; }
        public HashSet<JWTIdentity> AuthorizedAudience { get; }
        public bool IsSelfSignedValidityCheck { get; set; }
    }
}
