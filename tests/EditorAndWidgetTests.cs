/*
 * Tests BuildEncryption's key embedding and signature check, BuildHasher.HashFile's output, and
 * two widgets. Parallel runs are turned off for the whole assembly because these tests and the
 * launcher tests change the current directory and rewrite shared files such as public.txt.
 */
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EditorAndWidgetTests
{
    [Fact]
    public void EmbedPublicKeyWritesThePublicHalfOnlyAndTheSameKeyEachTime()
    {
        string root = Path.GetDirectoryName(Application.dataPath), file = Path.Combine(root, "Assets/Resources/public.txt");
        // The old key text is put back in finally so that later signature checks still match the
        // served files; if there was no file beforehand, the new key stays.
        string served = File.Exists(file) ? File.ReadAllText(file) : null, cwd = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(root);
            BuildEncryption.EmbedPublicKey();
            string first = File.ReadAllText(file);
            BuildEncryption.EmbedPublicKey();
            // Equal text from two calls means the key is fixed, and XML without <D> holds no
            // private exponent.
            Assert.Equal(first, File.ReadAllText(file));
            Assert.Contains("<Modulus>", first);
            Assert.DoesNotContain("<D>", first);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            if (served != null) File.WriteAllText(file, served);
        }
    }

    [Fact]
    public void VerifySignedHashAnswersZeroOneOrTwo()
    {
        string cdn = Served.Folder + "/cdn.example/compressedassets/", publicKey = Application.dataPath + "/Resources/public.txt";
        byte[] list = File.ReadAllBytes(cdn + "hashlist.hsh"), signature = File.ReadAllBytes(cdn + "hash.sign");
        Assert.Equal(0, BuildEncryption.VerifySignedHash(list, signature));
        // Flipping one bit must give 1; with public.txt gone, the answer is 2 whatever the data.
        list[list.Length / 2] ^= 1;
        Assert.Equal(1, BuildEncryption.VerifySignedHash(list, signature));
        string key = File.ReadAllText(publicKey);
        File.Delete(publicKey);
        try { Assert.Equal(2, BuildEncryption.VerifySignedHash(list, signature)); }
        finally { File.WriteAllText(publicKey, key); }
    }

    [Fact]
    public void HashFileIsBase64Sha1ThenBase64Md5()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "abc", Encoding.ASCII);
        // The expected value is two Base64 strings with no separator: 28 characters of SHA-1, then
        // 24 of MD5.
        Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=" + "kAFQmDzST7DWlj99KOF/cg==", BuildHasher.HashFile(file));
    }

    [Fact]
    public void ViewportFitsTheAreaBetweenTwoTransformsAndTiledSpriteIsTiled()
    {
        PlayerLoop.Clear();
        UIViewport viewport = null;
        PlayerLoop.LoadScene(() =>
        {
            var source = new GameObject("UICamera").AddComponent<Camera>();
            var topLeft = new GameObject("TopLeft").transform;
            var bottomRight = new GameObject("BottomRight").transform;
            topLeft.position = new Vector3(-0.5f, 0.5f, 0);
            bottomRight.position = new Vector3(0.5f, -0.5f, 0);
            var go = new GameObject("Viewport");
            go.AddComponent<Camera>();
            viewport = go.AddComponent<UIViewport>();
            viewport.sourceCamera = source;
            viewport.topLeft = topLeft;
            viewport.bottomRight = bottomRight;
        });
        Screen.SetResolution(800, 600, false);
        PlayerLoop.Update(0.02f);
        // The rect is a 300×300 pixel square centred on the 800×600 screen: 0.375×800 = 300 and
        // 0.5×600 = 300, so x = 250/800 = 0.3125 and y = 150/600 = 0.25.
        Assert.True(new Rect(0.3125f, 0.25f, 0.375f, 0.5f) == viewport.camera.rect);
        Assert.Equal(0.5f, viewport.camera.orthographicSize);
        Assert.Equal(UISlicedSprite.Type.Tiled, new GameObject("Sprite").AddComponent<UITiledSprite>().type);
    }
}
