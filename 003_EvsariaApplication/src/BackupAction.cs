using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>One thing a backup copy did.</summary>
public sealed record BackupAction(string Action, string Detail);
