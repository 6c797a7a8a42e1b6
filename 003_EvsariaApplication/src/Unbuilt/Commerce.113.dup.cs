namespace Evsaria.Application;

// Second copy of an operation whose canonical form is built (see /work/combo/003-joins.md); moved unchanged.
public sealed partial class Commerce
{
}
