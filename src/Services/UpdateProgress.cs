using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarvoLor.Services;

/// <summary>
/// Downloaded and Total are byte counts for the named Stage.
/// </summary>
public sealed record UpdateProgress(string Stage, long Downloaded, long Total);
