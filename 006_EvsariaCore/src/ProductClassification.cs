/*
 * Normalizes a product's family and three specification fields and applies an edit to them under
 * optimistic versioning. Apply checks the id and expected version, normalizes the classification,
 * and returns a copy of the product with the version raised by one.
 */
using System.Text;

namespace Evsaria.Core;

public sealed record ProductClassification(string?Family=null,string?Spec1=null,string?Spec2=null,string?Spec3=null);
public sealed record EditProductClassification(Guid Id,int ExpectedVersion,ProductClassification Classification);

public static class ProductClassificationRules{
 public static ProductClassification Normalize(ProductClassification value){
  if(value==null)throw new RuleException("INVALID_CLASSIFICATION","Les caractéristiques sont requises. / الخصائص مطلوبة.",422);
  return new(Control(value.Family,80),Control(value.Spec1,120),Control(value.Spec2,120),Control(value.Spec3,120));
 }
 public static Product Apply(Product previous,EditProductClassification request){
  if(request==null||request.Id==Guid.Empty||request.Id!=previous.Id||request.ExpectedVersion<1)throw new RuleException("INVALID_ID","Article ou version invalide. / مادة أو نسخة غير صالحة.",422);
  if(previous.Version!=request.ExpectedVersion)throw new RuleException("VERSION_CONFLICT","La fiche a changé. Rechargez-la. / تغيرت البطاقة. أعد تحميلها.",409);
  // Stops Version+1 from overflowing.
  if(previous.Version==int.MaxValue)throw new RuleException("VERSION_LIMIT","Limite de version atteinte. / تم بلوغ حد النسخ.",409);
  // Record equality means a classification whose four fields all normalize to null, such as a
  // Family of only spaces, is stored as null.
  var c=Normalize(request.Classification);return previous with{Version=previous.Version+1,Classification=c==new ProductClassification()?null:c};
 }
 /// <summary>
 /// Null or whitespace input becomes null. Other text is NFKC-normalized, which folds compatibility
 /// forms such as full-width letters, before Rules.Text checks it against the limit of 80 or 120.
 /// </summary>
 internal static string?Control(string?text,int max)=>string.IsNullOrWhiteSpace(text)?null:Rules.Text(text.Normalize(NormalizationForm.FormKC),"Caractéristique",max);
}
