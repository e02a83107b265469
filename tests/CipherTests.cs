using System.IO;
using System.Security.Cryptography;
using GarleraProg;
using Xunit;

public class CipherTests
{
    [Fact]
    public void TextComesBackOnlyWithTheSamePassword()
    {
        string szyfrogram = Cipher.EncryptText(":00000001FF", "haslo");
        Assert.Equal(":00000001FF", Cipher.DecryptText(szyfrogram, "haslo"));

        string odczyt = null;
        // A wrong password may throw or yield other text; both count as not recovering the
        // plaintext.
        try { odczyt = Cipher.DecryptText(szyfrogram, "inne"); } catch (CryptographicException) { }
        Assert.NotEqual(":00000001FF", odczyt);
    }

    [Fact]
    public void FileComesBackThroughDecryptFileAndDecryptFileToStream()
    {
        string jawny = Path.GetTempFileName(), szyfr = Path.GetTempFileName(), odszyfrowany = Path.GetTempFileName();
        string tekst = ":04001000DEADBEEFB4\n:00000001FF\n";
        File.WriteAllText(jawny, tekst);
        Cipher.EncryptFile(jawny, szyfr, "haslo");
        // The encrypted file must differ from the plaintext.
        Assert.NotEqual(tekst, File.ReadAllText(szyfr));

        Cipher.DecryptFile(szyfr, odszyfrowany, "haslo");
        Assert.Equal(tekst, File.ReadAllText(odszyfrowany));

        using (StreamReader reader = new StreamReader(Cipher.DecryptFileToStream(szyfr, "haslo")))
            Assert.Equal(tekst, reader.ReadToEnd());
    }
}
