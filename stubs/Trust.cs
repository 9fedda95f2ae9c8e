// Stand-in for the production release trust key: the public half of a stand-in release key whose
// private half is in stubs/ReleaseServer only. Compiled in place of src/Trust.cs by -p:StandIn=true.
internal static class Trust
{
    internal const string PublicXml = @"<RSAKeyValue><Modulus>loAxy1z/ZYkPsvgmqFs5rTCD5kFWh1zwEYCna3PSo9gp4dl9CEQfJdIuY69GmVOYHrmh4jDOngrvKBhaRHiCrazWHLUpGBkZoY9GgsliWmCQ1VWuQUv1RejymD/VkALuKp+lVimrHSN71RyEBDgQGpmE1MnqQny+nxlbx/05GmltgOAHMX5njwYkRy35MxsPMQKvPwFKfl7GEirSg8akrP/jIkhlpdL9n3sqTsgUJel548IzQQ0mkcA7wIutJ2nyMpI99lTtqO0krigwzGPVeEwnoRcYHshg7QBjUNX8pJ0ZzfAo2Y6Fr/mOOVj5zdmJUMj8oTb+VS8gapY+v6bWNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    internal const string Channel = "stable";
    internal const int QualifiedCache = 34;
    internal const int QualifiedProtocol = 9;
}
