/*
 * Shows one service making and checking its own token. A random 32-byte master key is written as
 * "hexKey-MPK.01-KCV" to an mpk file in a new temp folder, and that folder is the secret store of
 * a JWTLib built for the service's identity. The library issues a JWE token for tenant1 addressed
 * to that same identity and validates it. The program then prints a prefix and the claims, and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.DataProtect;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;

// A service with one master key in its secret folder makes a JWE token and validates it.
var secretFolder = Directory.CreateTempSubdirectory("security-example-");
File.WriteAllText(Path.Combine(secretFolder.FullName, "mpk"),
    DeploymentSecretFileUtility.FormatWithKCV("MPK.01", Convert.ToHexString(RandomNumberGenerator.GetBytes(32))));

var identity = JWTIdentity.GetIdentity(new ExampleService(), new TenantId("tenant1"), new ServiceId("svc1"));
using (var lib = new JWTLib(new JWTContext(identity, new Uri(secretFolder.FullName + "/"), null, null, false), new DataProtection()))
{
    string token = lib.JweToken(new JWTClaims { tid = "tenant1" }, identity);
    JWTClaims claims = lib.Validate<JWTClaims>(token);
    Console.WriteLine("token: " + token.Substring(0, 40) + "...");
    Console.WriteLine($"iss={claims.iss} sub={claims.sub} aud={claims.aud} tid={claims.tid}");
}
secretFolder.Delete(true);

class ExampleService : IServiceType
{
    public string AppName => "example";
}
