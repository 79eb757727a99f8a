// Stand-in for the FCA.Sign signing library (not served): the shared hash-algorithm choice.
namespace FCA.Sign.Common
{
    public enum HashAlgorithm
    {
        SHA1,
        SHA256
    }
}
