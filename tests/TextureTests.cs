/*
 * Checks that TextureManager.GetTexture prefers a file in Config.ConfigDirectory over the shipped
 * texture, and returns null for an unreadable file, a blank name or a missing file.
 */
using System.IO;
using Plugin;
using Xunit;

public class TextureTests : GameTest
{
    [Fact]
    public void GetTexture_LooksInTheConfigFolderBeforeTheGradientsFolder()
    {
        // The shipped Default.png is 8 by 8; this one, in the config folder, is 4 by 2.
        string path = Path.Combine(Config.ConfigDirectory, "Default.png");
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13,
            0x49, 0x48, 0x44, 0x52, 0, 0, 0, 4, 0, 0, 0, 2, 8, 6, 0, 0, 0 });
        TextureManager.ClearCache();
        try
        {
            Assert.Equal(4, TextureManager.GetTexture("Default.png").width);
            // An unreadable config copy gives null rather than falling back to the shipped file.
            File.WriteAllText(path, "not an image");
            TextureManager.ClearCache();
            Assert.Null(TextureManager.GetTexture("Default.png"));
        }
        finally
        {
            // Runs even when an assertion fails, so later lookups see only the shipped texture.
            File.Delete(path);
            TextureManager.ClearCache();
        }

        Assert.Equal(8, TextureManager.GetTexture("Default.png").width);
        Assert.Null(TextureManager.GetTexture(" "));
        Assert.Null(TextureManager.GetTexture("Missing.png"));
    }
}
