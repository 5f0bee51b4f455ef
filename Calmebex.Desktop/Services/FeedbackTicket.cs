using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calmebex.Desktop.Services;

/// <summary>A request already accepted by Cloudflare when the application receives the receipt.</summary>
public sealed record FeedbackTicket(string Id, string Domain, string Kind, string Status)
{
    /// <summary>
    /// Unrecognised status values fall back to a generic "in review" label instead of failing.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "pending" => "Aguardando análise",
        "approved_pending_release" => "Aprovado, aguardando lista assinada",
        "published" => "Publicado em lista assinada",
        "rejected" => "Não aprovado",
        _ => "Em análise",
    };
}
