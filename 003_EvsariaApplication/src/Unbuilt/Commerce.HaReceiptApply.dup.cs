// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**).
// Moved unchanged from the head of Commerce.HaReceiptApply.cs: aliases of types that exist nowhere
// (Evsaria.Core.IDocumentText, DocumentText, DocumentMetadata); nothing in Commerce.HaReceiptApply used them.
using IMatter = Evsaria.Core.IDocumentText;
using MHelpers = Evsaria.Core.DocumentText;
using Matter = Evsaria.Core.DocumentMetadata;
