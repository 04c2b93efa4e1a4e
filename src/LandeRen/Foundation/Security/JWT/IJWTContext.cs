/*
 * Settings for JWT handling: own identity, store locations, authorized parties, validity, clock
 * tolerance and salt provider.
 */
using System;
using System.Collections.Generic;

namespace LandeRen.Foundation.Security.JWT
{
    public interface IJWTContext
    {
        JWTIdentity Identity { get; }

        Uri SecretUri { get; }

        Uri KeyStoreUri { get; }

        Uri TrustStoreUri { get; }

        HashSet<JWTIdentity> AuthorizedIssuer { get; }

        HashSet<JWTIdentity> AuthorizedSubject { get; }

        HashSet<JWTIdentity> AuthorizedAudience { get; }

        bool IsSelfSignedValidityCheck { get; set; }

        /// <summary>
        /// Validity and clock tolerance are plain ints with setters, so they can change after
        /// construction.
        /// </summary>
        int ValidForSeconds { get; set; }

        int MaxClockScew { get; set; }

        JWTSaltProvider SaltProvider { get; set; }
    }
}
