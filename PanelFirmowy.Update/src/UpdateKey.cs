/// <summary>
/// Holds the RSA public key that Verify uses to check each release note's signature, given as
/// modulus and exponent in the XML form read by FromXmlString.
/// </summary>
static class UpdateKey
{
    public const string Xml = "<RSAKeyValue><Modulus>rJ1YWtumxP5GeBnqKqhIiteyXR+CVUNN3yAPdRwV/89COa2c2rfGEqg+lrB3CST+CJhTnSXcX8z+BniMW3nfzg7BWnVj+gxhDhlmpD/FeqElFer2eePWBz+R0fXJ3S5ada29wDIbZrfNAxB7w3urAZxXAxWabPEWg8mae6uDbM9k+hKOSTF/hzKmgVqIjgwSoYl1IAwSU8cOtViIhRir4GtCixsyYsdnVFLAEgIraJNL06kFnrv41+18UI1mLHxu8BHJBTmYX1zomlu/k/lUfZGDD8j1+4OeV7CddpxTktTUQoWTRAppvmqLE1uR0YDAo97JjBSYPS6B5ryCxN58NuGunMse1Veu5kZIyhSS0NdACltmP5OHAJpc/Z06QT3VcXNXmKri3v2CIp87H7/02xA+9VeU1HbEbbZyxlXcGNqsqmAtxWCSbqZkiK2XmbK+aXB7vk4Qenj1i8nYhyuT8aNL27vtlBCynLdmCgpECtdGO1QaO8d897sTp6OS79jd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
