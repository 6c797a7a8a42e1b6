using System.Security.Cryptography;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
}
