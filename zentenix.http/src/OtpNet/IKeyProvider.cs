/*
 * Declares an HMAC source selected by hash mode, the three supported hash modes, and the two OTP
 * kinds, time-based and counter-based.
 */
namespace OtpNet
{
    public interface IKeyProvider
    {
        byte[] ComputeHmac(OtpHashMode mode, byte[] data);
    }

    public enum OtpHashMode
    {
        Sha1,
        Sha256,
        Sha512
    }

    public enum OtpType
    {
        Totp,
        Hotp
    }
}
