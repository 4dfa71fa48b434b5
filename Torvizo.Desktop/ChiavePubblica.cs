/// <summary>
/// Holds an RSA public key as an XML string with Modulus and Exponent elements, the form .NET's
/// RSA.FromXmlString reads. With no private parameters, the key can only verify signatures or
/// encrypt data.
/// </summary>
static class ChiavePubblica
{
    public static string Xml = "<RSAKeyValue><Modulus>wUaepLTTv00VQTMN1wXIAp6P4ZS4qTUqUzUtJT1FfO1+Dvr5J48IzkakW9YDqOMWPQAy5qsIXYzIW13XFckPsUJ3T2+ELkXIIFsJzZNv9Jii8noUXJKJSu7JTOMC+TRv7xTGZd5NqK6NPedKAkk9NGJsn2hwuaVsO58ZBKqz2R+wMQvUzEevOiIy8FxmN0GxH7eVMv4Shr43Mag0M6iYpVWXvQ5ywiw23mzuTVHRc4TSGrPGOpP4FSBLaF+OYU1HFv4C1gSAt2tRB4N2RXuNAcejrY3wfF2ouHgZCi049hlWbeEpNQc+EUt8KXof9Axux+QrZgfT3jGW+iS/aVB6BFlGhhD/rTXRnvPCmatsawx22CUGFBhkGfFblriYSao+JC5f0nbC8mamCakf/RO8G/Hk5coA8/oF3GCt3Ko6d18R32lrg1CQazEUOaTd0GTc/r6EHZAcoQAeaCYpymYyIw8e509Obwl+rtf1tLWbWwsT/W71fBcPEyRqsBCRXmad</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
