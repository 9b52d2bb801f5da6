/*
 * Checks engine files against SHA-256 digests from a JSON manifest embedded in the assembly. With
 * no embedded manifest, Verify returns without checking anything. Otherwise it stops at the first
 * problem: an unsupported manifest, a path outside the root, a missing file, bad hex, or a digest
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkSkin.Windows;

internal static class EngineIntegrity
{
    private const string ResourceName = "WorkSkin.Windows.EngineIntegrityManifest.json";

    public static void Verify(string engineRoot)
    {
        using var stream = typeof(EngineIntegrity).Assembly
            .GetManifestResourceStream(ResourceName);
        if (stream is null) return;
        var manifest = JsonSerializer.Deserialize<IntegrityManifest>(stream)
            ?? throw new InvalidDataException("主题引擎完整性清单无效");
        if (!string.Equals(manifest.Algorithm, "SHA256", StringComparison.OrdinalIgnoreCase)
            || manifest.Files is null || manifest.Files.Count == 0)
            throw new InvalidDataException("主题引擎完整性清单不受支持");

        // The root is normalized to end in exactly one separator, so the prefix check cannot
        // accept a sibling folder. For example, a root of "C:\\app\\engine" becomes
        // "C:\\app\\engine\\", which "C:\\app\\engine2\\x" does not match.
        var root = Path.GetFullPath(engineRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var (relativePath, expected) in manifest.Files)
        {
            // Manifest keys use '/'. GetFullPath resolves "..", so an entry like "../x" lands
            // outside the root and is rejected.
            var path = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("主题引擎完整性清单包含非法路径");
            if (!File.Exists(path)) throw new FileNotFoundException("受保护的主题引擎文件缺失", path);
            byte[] expectedBytes;
            try { expectedBytes = Convert.FromHexString(expected); }
            catch (FormatException) { throw new InvalidDataException("主题引擎完整性摘要无效"); }
            using var file = File.OpenRead(path);
            var actual = SHA256.HashData(file);
            // A digest of the wrong length or with different bytes fails, and the comparison time
            // does not depend on where the bytes differ.
            if (expectedBytes.Length != actual.Length ||
                !CryptographicOperations.FixedTimeEquals(expectedBytes, actual))
                throw new InvalidDataException("主题引擎完整性校验失败：" + relativePath);
        }
    }

    private sealed record IntegrityManifest(
        [property: JsonPropertyName("algorithm")] string Algorithm,
        [property: JsonPropertyName("files")] Dictionary<string, string> Files);
}
