// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**).
// Moved unchanged from the head of Commerce.HaLocalReceipts.cs: a using static of a class that exists nowhere
// (Evsaria.Application.DataJson); Commerce.HaLocalReceipts compiles without it.
using static Evsaria.Application.DataJson;
