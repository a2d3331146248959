namespace OBVERA.LocalTools.Ignition;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// One message to the player: an id, a title and body, an optional style, an optional link, and when it
/// was posted.
/// </summary>
internal sealed record ObveraAnnouncement(
    int Id,
    string Title,
    string Body,
    string? Style,
    [property: JsonPropertyName("linkLabel")]
    string? LinkLabel,
    [property: JsonPropertyName("linkUrl")]
    string? LinkUrl,
    [property: JsonPropertyName("postedAt")]
    DateTimeOffset? PostedAt);

/// <summary>The whole announcements document as served.</summary>
internal sealed record ObveraAnnouncementsResponse(
    [property: JsonPropertyName("announcements")]
    List<ObveraAnnouncement> Announcements);
