/// <summary>
/// Fixed trust settings: an RSA public key in .NET XML form (modulus and exponent), the channel
/// name ReleaseServer.Publish also writes, and two numbers, 34 and 9, equal to the cache and
/// protocol that Refuses signs.
/// </summary>
internal static class Trust
{
    internal const string PublicXml = @"<RSAKeyValue><Modulus>1FOZGzxc7DyykVTLO+VFYJ2IZnL5gLY8ihvj7UvjmlsR7heDEMUohCBcSrgYIcyeEDWmcSUu4ZVohBkSlCQE09pCjD4BMj6htkaz/x98NBrwBasLrfzNZRnzTIXVd5vEGXy/UrXDZdJK2zc7kj1MBx6+n1I0v/lqcmFcor7yeR+dK5jMG3TOocMyosS64ZDebk4Ofb0ePZlTOzVrVikjmTAl43x5yqGRIvm8c+EZNRgklmVW9e3Hy0K46l9zdl8k8TfagvBodxv4mvzOnCsQbZcStyp3FN4WYePFcPo+JenMciZlZjBxn4mgiT154Qjst2MZ/92SGygSbM0NK7mvBw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    internal const string Channel = "stable";
    internal const int QualifiedCache = 34;
    internal const int QualifiedProtocol = 9;
}
