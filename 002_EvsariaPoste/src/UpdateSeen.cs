using System;

namespace Evsaria.Poste;

/// Version annoncée et date à laquelle elle l'a été.
public sealed record UpdateSeen(string Version, DateTime Origin);
