/*
 * Exercises ModelStore's selection file, model resolution and import, using a temporary folder as
 * the data directory. Model writes a file holding only the minimal GGUF header. That lets the
 * tests tell files that pass the header check from plain text ones.
 */
using FenneVel.Deployment;

namespace FenneVel.Tests;

public sealed class ModelStoreTests : TempFolder
{
    // The smallest GGUF header that the store accepts: magic, version, tensor and key counts.
    static readonly byte[] Header = [.. "GGUF"u8, 3, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0];

    string Model(string relative)
    {
        // Write creates the folders and gives the path, and its text is then replaced by the
        // header bytes.
        var path = Write(relative, "");
        File.WriteAllBytes(path, Header);
        return path;
    }

    [Fact]
    public void Resolve_GivesNullForANoneSelectionAndForANameWithAFolderPart()
    {
        Model("models/" + ModelStore.HuggingFace.FileName);
        Model("models/sub/x.gguf");

        // A selection named none, with a null name and hash, must resolve to no model even though
        // a known model file exists.
        ModelStore.Save(root, new("none", null!, null!));
        Assert.Null(ModelStore.Resolve(root));

        // sub/x.gguf exists, yet a manual name with a folder part is refused.
        ModelStore.Save(root, new("manual", "sub/x.gguf", ""));
        Assert.Null(ModelStore.Resolve(root));
    }

    [Fact]
    public void Resolve_WithoutSelection_TakesTheFirstKnownNameWithAGgufHeader()
    {
        // The first known name holds text rather than a GGUF header, so resolution must move on to
        // the next known name.
        Write("models/" + ModelStore.HuggingFace.FileName, "not a model, but long enough to be read");
        var second = Model("models/Qwen3.5-4B-heretic-f16_Q4_K_M.gguf");
        Model("models/" + ModelStore.Domestic.FileName);

        Assert.Equal(second, ModelStore.Resolve(root));
    }

    [Fact]
    public async Task Import_CopiesTheFileAndRecordsAnUnknownHashAsManual()
    {
        var source = Model("picked/mine.gguf");
        var hash = await ModelStore.Hash(source);

        await ModelStore.Import(root, source, hash);

        var copy = Path.Combine(root, "models", "mine.gguf");
        Assert.Equal(Header, File.ReadAllBytes(copy));
        // The hash belongs to no known model, so the import is recorded as manual under the bare
        // file name.
        Assert.Equal(new ModelStore.Selection("manual", "mine.gguf", hash), ModelStore.ReadSelection(root));
        Assert.Equal(copy, ModelStore.Resolve(root));
    }

    [Fact]
    public async Task Import_RefusesAFileWithoutAGgufHeader()
    {
        var source = Write("picked/notes.gguf", "not a model, but long enough to be read");

        await Assert.ThrowsAsync<InvalidDataException>(() => ModelStore.Import(root, source, ""));
        // Refused before anything is copied.
        Assert.False(Exists("models"));
    }

    [Fact]
    public void DiscardPartial_RefusesANameWithAFolderPart()
        => Assert.Throws<InvalidDataException>(() => ModelStore.DiscardPartial(root, ModelStore.HuggingFace with { FileName = "../a.gguf" }));
}
