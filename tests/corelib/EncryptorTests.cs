using lanvaTro2Service;
using Xunit;

namespace Tests.corelib
{
    public class EncryptorTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptTook()
        {
            Encryptor encryptor = new Encryptor();
            string secret = encryptor.Encrypt("Server=127.0.0.1;Password=p@ss");
            Assert.NotEqual("Server=127.0.0.1;Password=p@ss", secret);
            Assert.Equal("Server=127.0.0.1;Password=p@ss", encryptor.Decrypt(secret));
        }
    }
}
