using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calmebex.Core;

namespace Calmebex.Desktop.Services;

/// <summary>
/// A identidade deste dispositivo para a API de feedback: id da instalação, uma chave ECDSA P-256
/// feita no primeiro uso e o último ticket de cada tipo, num JSON pequeno na pasta do app.
/// </summary>
public sealed class FeedbackIdentity
{
    private readonly string _path;
    private Stored _data;

    public FeedbackIdentity(string? directory = null)
    {
        _path = Path.Combine(directory ?? AppStore.DefaultDirectory, "feedback-identity.json");
        _data = File.Exists(_path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(_path)) ?? new Stored() : new Stored();
    }

    public string? InstallationId => _data.InstallationId;

    public void SetInstallationId(string id) => Save(_data with { InstallationId = id });

    /// <summary>The SubjectPublicKeyInfo of the device key, in Base64.</summary>
    public string PublicKeyBase64()
    {
        using var key = Key();
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Base64 signature of the UTF-8 message, SHA-256.</summary>
    public string Sign(string message)
    {
        using var key = Key();
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256));
    }

    public string? LastTicketId(bool falsePositive) => falsePositive ? _data.FalsePositiveTicketId : _data.DomainTicketId;

    public void SetTicketId(bool falsePositive, string id) =>
        Save(falsePositive ? _data with { FalsePositiveTicketId = id } : _data with { DomainTicketId = id });

    private ECDsa Key()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (_data.PrivateKey is { } stored)
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored), out _);
        }
        else
        {
            Save(_data with { PrivateKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
        }

        return key;
    }

    private void Save(Stored data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(data));
        _data = data;
    }

    private sealed record Stored(
        string? InstallationId = null,
        string? PrivateKey = null,
        string? DomainTicketId = null,
        string? FalsePositiveTicketId = null);
}
