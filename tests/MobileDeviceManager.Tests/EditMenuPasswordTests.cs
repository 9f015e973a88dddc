/*
 * Checks that edit-menu passwords are hashed as lowercase SHA-256 hex, that Verify ignores the
 * case of the stored hash, and that an empty or null stored hash admits any input.
 */
namespace MobileDeviceManager.Tests;

public class EditMenuPasswordTests
{
    [Fact]
    public void Password_HashedAsLowercaseSha256Hex_VerifiedAndWrongOneRefused()
    {
        var hash = EditMenuPasswordProtection.ComputeSha256Hex("1234");
        Assert.Equal("03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4", hash);

        Assert.True(EditMenuPasswordProtection.Verify("1234", hash));
        Assert.True(EditMenuPasswordProtection.Verify("1234", hash.ToUpperInvariant()));
        Assert.False(EditMenuPasswordProtection.Verify("12345", hash));
        Assert.False(EditMenuPasswordProtection.Verify("", hash));
    }

    [Fact]
    public void EmptyStoredHash_MeansNoPassword()
    {
        // An empty stored hash admits even an empty password, so no password is set.
        Assert.True(EditMenuPasswordProtection.Verify("", ""));
        Assert.True(EditMenuPasswordProtection.Verify("каквото и да е", null));
    }
}
