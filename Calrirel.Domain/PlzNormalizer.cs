/*
 * Rewrites a postal code by plzType: some codes get a leading '+', and type 2 takes a telephone
 * prefix.
 */
namespace Calrirel.Domain;

public static class PlzNormalizer
{
    public static string Normalize(
        string postalCode,
        string telephone,
        int plzType)
    {
        if ((plzType == 1 || plzType == 4) && postalCode == "99999")
        {
            return "+99999";
        }

        if (plzType == 2 && telephone.StartsWith('+'))
        {
            // The first six characters; a shorter telephone text is taken whole.
            return telephone[..Math.Min(6, telephone.Length)];
        }

        if ((plzType == 3 || plzType == 4) &&
            postalCode.Length == 4)
        {
            return "+" + postalCode;
        }

        return postalCode;
    }
}
