/*
 * Holds the static catalogues of the shop software and the rules that turn a choice of modules
 * into a set of active features. The catalogues are: modules, activity presets, feature spaces,
 * and features with French and Arabic labels and a level from 1 to 3. From an activity and a level
 * it works out which modules are on and which features are switched off. Effective then keeps the
 * features whose module is on, that are not switched off, and whose prerequisites hold. Static
 * field initializers run in textual order, so Core must stay above Activities, which concatenates
 * it. The computed properties build fresh arrays on every access.
 */
namespace Evsaria.Core;
public static partial class Modules
{
    /// <summary>
    /// The module catalogue. Its order is the order of every module list this class returns,
    /// because ReadyKeys and ProfileModules both select from All. Keys are matched by exact,
    /// case-sensitive string comparison. The last argument of each entry is one of the keys in
    /// Spaces. Every entry passes true for both boolean flags. A key not listed here counts as
    /// always on in AlwaysOn, so a misspelled module key in a feature is never switched off by
    /// module choice.
    /// </summary>
    public static readonly IReadOnlyList<ModuleInfo> All = new[]
    {
        new ModuleInfo("pos", "Caisse", "Écran de caisse tactile, tickets, retours en caisse ; ouverture avec fond de caisse, sorties et apports d’espèces, point (X) et clôture (Z).", "Ventes", true, true, "الصندوق", "caisse"),
        new ModuleInfo("superette", "Caisses multiples et balance", "Balance étiqueteuse, promotions et fidélité, pour un magasin à plusieurs caisses.", "Ventes", true, true, "صناديق متعددة وميزان", "caisse"),
        new ModuleInfo("credit", "Créances et échéancier", "Comptes clients, créances, échéanciers, relevés, avoirs.", "Ventes", true, true, "الديون وجدول الاستحقاق", "tiers"),
        new ModuleInfo("purchases", "Achats", "Fournisseurs, commandes, réceptions, factures fournisseurs, réapprovisionnement, demandes d'achat.", "Achats", true, true, "المشتريات", "achats"),
        new ModuleInfo("warehouses", "Dépôts et transferts", "Plusieurs dépôts, transferts entre dépôts, stock par dépôt.", "Stock", true, true, "المستودعات والتحويلات", "stocks"),
        new ModuleInfo("lots", "Lots et péremption", "Numéros de lot, dates de péremption, rappels de lots.", "Stock", true, true, "الحصص وتاريخ الانتهاء", "stocks"),
        new ModuleInfo("serials", "Numéros de série", "Suivi article par article (téléphones, appareils), garantie.", "Stock", true, true, "الأرقام التسلسلية", "stocks"),
        new ModuleInfo("labels", "Étiquettes", "Impression d'étiquettes de prix et de codes-barres.", "Stock", true, true, "الملصقات", "etiquettes"),
        new ModuleInfo("production", "Production", "Recettes et lots de fabrication.", "Production", true, true, "الإنتاج", "production"),
        new ModuleInfo("treasury", "Trésorerie", "Comptes et banques, rapprochement, prévision de trésorerie, flux de règlements.", "Finances", true, true, "الخزينة", "tresorerie"),
        new ModuleInfo("expenses", "Dépenses", "Dépenses du magasin, approbation et paiement.", "Finances", true, true, "المصاريف", "tresorerie"),
        new ModuleInfo("hr", "Personnel et paie", "Salariés, contrats, absences, paie, déclarations.", "Personnel", true, true, "المستخدمون والأجور", "personnel"),
        new ModuleInfo("packaging", "Conditionnements", "Carton, pack, palette : contenance, code-barres et prix par conditionnement ; le stock reste à l’unité.", "Stock", true, true, "التعبئة", "stocks"),
        new ModuleInfo("variants", "Variantes (tailles, couleurs)", "Modèles en grille (taille × couleur, pointure…) : un article par variante avec sa référence, son code-barres et son stock ; grille de stock et choix de la variante en caisse.", "Stock", true, true, "المتغيرات (مقاسات، ألوان)", "stocks"),
        new ModuleInfo("repairs", "Réparations / SAV", "Bon de dépôt, diagnostic et devis, accord du client, réparation, restitution avec facture, garantie.", "Services", true, true, "التصليح / خدمة ما بعد البيع", "services"),
        new ModuleInfo("workshop", "Atelier", "Gammes (postes, temps, taux horaire), ordres de fabrication suivis opération par opération, manquants de matières, rebut et coût de revient réel.", "Production", true, true, "الورشة", "production"),
        new ModuleInfo("fabrication", "Fabrication sur commande", "Commandes sur mesure (meubles, menuiserie, confection, imprimerie) : étapes réglables, acomptes encaissés avec reçu, facture à la livraison, statistiques.", "Production", true, true, "التصنيع حسب الطلب", "production"),
        new ModuleInfo("ouvrieres", "Ouvrières (pièce et tâche)", "Ouvrières payées à la pièce et à la tâche, hors paie : tarifs, travaux comptés (étapes de fabrication ou saisie de la série), avances, relevé et règlement au jour, à la semaine ou au mois, reçus à signer.", "Production", true, true, "العاملات (بالقطعة والمهمة)", "production"),
        new ModuleInfo("importations", "Importations", "Dossiers d’importation : marchandise en devise, frais (douane, fret, port, transitaire), répartition et coût de revient de chaque article, fiche imprimable.", "Achats", true, true, "الاستيراد", "achats"),
    };

    /// <summary>Modules inactifs par défaut.</summary>
    public static readonly string[] OffByDefault = { "importations" };

    /// <summary>Le socle commun des profils d'activité.</summary>
    private static readonly string[] Core = { "pos", "credit", "purchases", "labels" };

    /// <summary>
    /// Les profils d’activité : les modules cochés à la création du
    /// magasin, les modules essentiels et les modules à laisser inactifs.
    /// </summary>
    public static readonly IReadOnlyList<ActivityPreset> Activities = new[]
    {
        new ActivityPreset("detail", "Commerce de détail (caisse classique)", "Caisse classique, pour un magasin qui vend dans plusieurs domaines : clients et fournisseurs.",
            Core.Concat(new[] { "treasury", "expenses" }).ToArray(), new[] { "pos" }, null),
        new ActivityPreset("superette", "Supérette, alimentation", "Plusieurs caisses, balance, promotions, dates de péremption.",
            Core.Concat(new[] { "superette", "lots", "packaging", "treasury", "expenses" }).ToArray(), new[] { "pos", "superette" }, null),
        new ActivityPreset("gros", "Commerce de gros, distribution", "Ventes aux professionnels, crédit clients, plusieurs dépôts, dates de péremption.",
            Core.Concat(new[] { "warehouses", "lots", "packaging", "treasury", "expenses", "hr" }).ToArray(), new[] { "pos", "credit", "purchases" }, new[] { "importations" }),
        new ActivityPreset("pieces", "Pièces détachées, quincaillerie", "Références nombreuses, codes OEM, boîtes et cartons, crédit clients.",
            Core.Concat(new[] { "warehouses", "packaging", "treasury", "expenses" }).ToArray(), new[] { "pos", "purchases" }, null),
        new ActivityPreset("tech", "Téléphonie, électroménager", "Numéros de série, garantie et réparations.",
            Core.Concat(new[] { "serials", "repairs", "treasury", "expenses" }).ToArray(), new[] { "pos", "serials" }, null),
        new ActivityPreset("reparation", "Réparation, SAV", "Atelier de réparation : dépôts, devis, pièces, restitution.",
            new[] { "pos", "credit", "purchases", "labels", "repairs", "serials", "treasury", "expenses" }, new[] { "pos", "repairs" }, null),
        new ActivityPreset("habillement", "Habillement, chaussures", "Caisse, étiquettes, tailles et couleurs.",
            Core.Concat(new[] { "variants", "treasury", "expenses" }).ToArray(), new[] { "pos", "variants" }, new[] { "fabrication", "ouvrieres" }),
        new ActivityPreset("services", "Prestations de services", "Caisse, devis, factures, créances ; pas de stock à suivre.",
            new[] { "pos", "credit", "treasury", "expenses", "hr" }, new[] { "pos", "credit" }, new[] { "fabrication" }),
        new ActivityPreset("peintures", "Peintures, droguerie", "Teinte à la machine, nuancier, contenances, chantiers.",
            Core.Concat(new[] { "packaging", "treasury", "expenses" }).ToArray(), new[] { "pos", "packaging" }, null),
        new ActivityPreset("restauration", "Restauration, café", "Salle et tables, cuisine, plats et ingrédients, vente à emporter.",
            new[] { "pos", "credit", "purchases", "labels", "treasury", "expenses", "hr" }, new[] { "pos" }, null),
        new ActivityPreset("alimentaire", "Boucherie, primeur, alimentation spécialisée", "Vente au poids, prix du jour, lots et traçabilité.",
            Core.Concat(new[] { "superette", "lots", "treasury", "expenses" }).ToArray(), new[] { "pos", "superette" }, null),
        new ActivityPreset("specialise", "Commerce spécialisé", "Bijouterie, matériaux, librairie, cosmétique, meubles.",
            Core.Concat(new[] { "serials", "variants", "warehouses", "packaging", "treasury", "expenses" }).ToArray(), new[] { "pos" }, new[] { "fabrication" }),
        new ActivityPreset("sante", "Pharmacie, optique", "Lots et péremption, ordonnancier, tiers payant.",
            Core.Concat(new[] { "lots", "treasury", "expenses" }).ToArray(), new[] { "pos", "lots" }, null),
        new ActivityPreset("atelier", "Atelier, production", "Fabrication, achats de matières, plusieurs dépôts.",
            Core.Concat(new[] { "production", "workshop", "warehouses", "lots", "packaging", "treasury", "expenses", "hr" }).ToArray(), new[] { "pos", "purchases", "production" }, new[] { "fabrication", "ouvrieres", "importations" }),
        new ActivityPreset("tout", "Tout activer", "Tous les modules disponibles.", Array.Empty<string>(), new[] { "pos", "credit", "purchases", "labels" }, null),
    };

    /// <summary>Les espaces : famille métier d'une fonction.</summary>
    public static readonly IReadOnlyList<FeatureSpace> Spaces = new[]
    {
        new FeatureSpace("pilotage", "Pilotage", "القيادة", "Tableau de bord de la gestion : indicateurs, à faire, flux de la journée.", "لوحة القيادة: المؤشرات، المهام، حركة اليوم."),
        new FeatureSpace("rapports", "Rapports", "التقارير", "Analyses des ventes, chiffre d'affaires et marge, résultat, règlements, valeur du stock.", "تحليل المبيعات، رقم الأعمال والهامش، النتيجة، التسديدات، قيمة المخزون."),
        new FeatureSpace("comptoir", "Comptoir", "الشباك", "Back-office de la caisse : sessions et clôture Z, point de caisse, retours et bons d'achat, dépenses de caisse, promotions.", "إدارة الصندوق: الجلسات والإغلاق Z، نقطة الصندوق، المرتجعات وقسائم الشراء، مصاريف الصندوق، العروض."),
        new FeatureSpace("caisse", "Caisse", "الصندوق", "Écran de vente au comptoir : panier, encaissement, tickets.", "شاشة البيع: السلة، التحصيل، التذاكر."),
        new FeatureSpace("ventes", "Ventes", "المبيعات", "Devis, commandes, bons de livraison, factures et avoirs.", "العروض، الطلبيات، وصولات التسليم، الفواتير."),
        new FeatureSpace("tiers", "Clients et fournisseurs", "الزبائن والموردون", "Fiches, encours, échéanciers, relevés.", "البطاقات، الديون، جداول الاستحقاق."),
        new FeatureSpace("achats", "Achats", "المشتريات", "Commandes fournisseurs, réceptions, factures d'achat.", "طلبيات الموردين، الاستلام، فواتير الشراء."),
        new FeatureSpace("stocks", "Stocks", "المخزون", "Articles, dépôts, lots, séries, conditionnements, variantes.", "المواد، المستودعات، الحصص، التعبئة."),
        new FeatureSpace("catalogue", "Catalogue & prix", "الكتالوج والأسعار", "Articles et prestations (fiche commerciale : désignations FR/AR, codes, famille, prix, TVA, tarifs, conditionnements), catalogue métier, tarifs et grilles, changement de prix en masse, catalogue de gros, numéros de série, tailles et couleurs, imports.", "المواد والخدمات (البطاقة التجارية: التسميات، الرموز، العائلة، الأسعار، الرسم، التعريفات، التعبئة)، كتالوج النشاط، التعريفات والسلالم، تغيير الأسعار بالجملة، كتالوج الجملة، الأرقام التسلسلية، المقاسات والألوان، الاستيراد."),
        new FeatureSpace("tresorerie", "Trésorerie", "الخزينة", "Caisses et banques, chèques, dépenses.", "الصناديق والبنوك، الصكوك، المصاريف."),
        new FeatureSpace("etiquettes", "Étiquettes", "الملصقات", "Étiquettes de prix et codes-barres.", "ملصقات الأسعار والرموز الشريطية."),
        new FeatureSpace("production", "Production", "الإنتاج", "Recettes, lots de fabrication, atelier.", "الوصفات، دفعات التصنيع، الورشة."),
        new FeatureSpace("personnel", "Personnel", "المستخدمون", "Salariés, absences, paie.", "الأجراء، الغيابات، الأجور."),
        new FeatureSpace("services", "Services", "الخدمات", "Réparations et service après-vente.", "التصليح وخدمة ما بعد البيع."),
    };

    /// <summary>Le catalogue des fonctionnalités, avec leurs libellés FR/AR.</summary>
    public static readonly IReadOnlyList<FeatureInfo> Features = new[]
    {
        // Caisse
        F("pos.client", "Client sur le ticket", "زبون على التذكرة", "Associer un client au ticket (F2) et voir sa fiche.", "ربط زبون بالتذكرة (F2) ورؤية بطاقته.", 1),
        F("pos.check", "Vérifier un prix", "التحقق من سعر", "Consulter le prix et le stock d'un article sans le vendre (F8).", "معرفة سعر ومخزون مادة دون بيعها (F8).", 1),
        F("pos.discount", "Remises", "التخفيضات", "Remise sur une ligne ou sur tout le ticket (F4).", "تخفيض على سطر أو على التذكرة كلها (F4).", 2),
        F("pos.price", "Prix et tarifs en caisse", "الأسعار والتعريفات في الصندوق", "Changer le prix d'une ligne ou appliquer un tarif (F6).", "تغيير سعر سطر أو تطبيق تعريفة (F6).", 2),
        F("pos.tickets", "Plusieurs tickets et mise en attente", "عدة تذاكر وتعليق", "Servir un autre client pendant qu'un ticket attend (F5, Alt+N).", "خدمة زبون آخر أثناء تعليق تذكرة (F5، Alt+N).", 2),
        F("pos.card", "Paiement par carte", "الدفع بالبطاقة", "Carte CIB / Edahabia à l'encaissement.", "بطاقة CIB / الذهبية عند التحصيل.", 2),
        F("pos.cheque", "Chèque et virement", "الصك والتحويل", "Paiement par chèque ou par virement, avec sa référence.", "الدفع بالصك أو بالتحويل مع مرجعه.", 2),
        F("pos.credit", "Vente à crédit et versements", "البيع بالدين والتسديدات", "Laisser un reste en crédit et encaisser un versement depuis la fiche client.", "ترك باقٍ دينا وتحصيل تسديد من بطاقة الزبون.", 2, "pos.client", "credit"),
        F("pos.documents", "Facture et bon de livraison", "الفاتورة ووصل التسليم", "Faire une facture ou un BL directement depuis la caisse.", "إعداد فاتورة أو وصل تسليم من الصندوق مباشرة.", 2, "pos.client"),
        F("pos.returns", "Retours et annulations", "المرتجعات والإلغاء", "Retour d'articles ou annulation d'une vente du jour (F9).", "إرجاع مواد أو إلغاء بيع اليوم (F9).", 2),
        F("pos.fiche", "Fiche article et création rapide", "بطاقة المادة والإنشاء السريع", "Ouvrir la fiche d'un article (F11), créer un article au code inconnu.", "فتح بطاقة مادة (F11) وإنشاء مادة لرمز مجهول.", 2),
        F("pos.pin", "Code de caisse et changement de caissier", "رمز الصندوق وتغيير أمين الصندوق", "Verrouiller la caisse et passer d'un caissier à l'autre (Ctrl+L).", "قفل الصندوق والتبديل بين أمناء الصندوق (Ctrl+L).", 2),
        F("pos.drawer", "Ouverture du tiroir sans vente", "فتح الدرج بدون بيع", "Ouvrir le tiroir-caisse avec un motif enregistré (Alt+T).", "فتح الدرج مع تسجيل السبب (Alt+T).", 2),
        F("pos.quotes", "Devis depuis la caisse", "العروض من الصندوق", "Enregistrer un devis et le transformer en vente plus tard.", "حفظ عرض سعر وتحويله إلى بيع لاحقا.", 3, "pos.client"),
        F("pos.free", "Article libre", "مادة حرة", "Vendre une désignation et un prix saisis à la main (F7).", "بيع تسمية وسعر يدخلان يدويا (F7).", 2),
        F("pos.display", "Afficheur client", "شاشة الزبون", "Montrer l'article, le total et le rendu au client, sur un 2e écran.", "عرض المادة والمجموع والباقي للزبون على شاشة ثانية.", 3),
        F("pos.loyalty", "Points de fidélité", "نقاط الوفاء", "Payer avec les points du client (le programme se règle dans Réglages › Caisse & vente).", "الدفع بنقاط الزبون.", 3, "pos.client"),
        F("pos.deposits", "Consignes", "الرهون", "Bouteilles, bonbonnes, casiers : consigne ajoutée avec l'article et rendue au retour.", "القارورات والصناديق: رهن يضاف مع المادة ويرجع عند الإرجاع.", 3),
        // Ventes
        V("ventes.factures", "Factures", "الفواتير", "Facture client directe : la marchandise sort du stock à l'émission.", "فاتورة زبون مباشرة: تخرج السلعة من المخزون عند الإصدار.", 1),
        V("ventes.devis", "Devis", "العروض", "Devis avec date de validité, transformé en commande quand le client accepte.", "عرض سعر بتاريخ صلاحية، يحول إلى طلبية عند قبول الزبون.", 2),
        V("ventes.commandes", "Commandes et livraisons", "الطلبيات والتسليمات", "Commande client, livraisons partielles (BL) puis facturation des livraisons.", "طلبية زبون، تسليمات جزئية ثم فوترة التسليمات.", 2),
        V("ventes.encaissement", "Encaissements sur facture", "التحصيل على الفاتورة", "Encaisser une facture en une ou plusieurs fois (espèces, chèque, virement).", "تحصيل فاتورة دفعة واحدة أو على دفعات.", 1),
        V("ventes.avoirs", "Avoirs", "فواتير الإرجاع", "Avoir sur une facture (remise après coup, erreur de prix, marchandise reprise).", "فاتورة إرجاع على فاتورة.", 2, "ventes.factures"),
        V("ventes.dispo", "Disponibilité du stock", "توفر المخزون", "Stock disponible et manque affichés sur chaque ligne de devis et de commande.", "المخزون المتاح والنقص على كل سطر.", 2),
        V("ventes.pipeline", "Pipeline des ventes", "مسار المبيعات", "Vue en colonnes : devis en cours, commandes à livrer, livraisons à facturer, factures à encaisser.", "عرض بالأعمدة لمراحل البيع.", 2),
        V("ventes.analyse", "Analyse des ventes", "تحليل المبيعات", "Chiffre d'affaires, marge, meilleurs clients et articles, transformation des devis.", "رقم الأعمال، الهامش، أفضل الزبائن والمواد.", 2),
        V("ventes.relance", "Relances des factures échues", "تذكير الفواتير المتأخرة", "Texte de relance prêt à envoyer pour les factures échues d'un client.", "نص تذكير جاهز للفواتير المتأخرة.", 3, "ventes.encaissement"),
        V("ventes.envoi", "Envoi par e-mail ou WhatsApp", "الإرسال بالبريد أو واتساب", "Message prêt à envoyer avec le document.", "رسالة جاهزة مع الوثيقة.", 3),
        V("ventes.marge", "Marge sur chaque ligne", "الهامش على كل سطر", "Marge affichée sous chaque ligne (coût d'achat moyen).", "الهامش تحت كل سطر.", 3),
        // Clients et fournisseurs
        T("tiers.releve", "Relevé de compte", "كشف الحساب", "Factures, règlements et avoirs dans l'ordre, avec le solde après chaque ligne.", "الفواتير والتسديدات والإرجاعات بالترتيب مع الرصيد.", 1),
        T("tiers.fournisseurs", "Fiches fournisseurs", "بطاقات الموردين", "Fournisseurs avec leur dette, leurs factures et leurs règlements (module Achats).", "الموردون مع ديونهم وفواتيرهم وتسديداتهم.", 1, "purchases"),
        T("tiers.balance", "Balance âgée", "الأرصدة حسب الأقدمية", "Ce qui est dû, réparti par retard : non échu, 0-30, 31-60, 61-90, plus de 90 jours.", "المستحق حسب التأخر.", 2),
        T("tiers.articles", "Articles achetés", "المواد المشتراة", "Les articles les plus achetés par le client (ou fournis par le fournisseur) et le dernier prix.", "أكثر المواد شراء وآخر سعر.", 2),
        T("tiers.notes", "Notes internes", "ملاحظات داخلية", "Notes datées sur la fiche : appels, promesses de paiement, consignes.", "ملاحظات مؤرخة على البطاقة.", 2),
        T("tiers.blocage", "Blocage de compte", "إيقاف الحساب", "Signaler un compte bloqué : la création d'un document demande une confirmation.", "تنبيه بحساب موقوف: يطلب تأكيد قبل إنشاء وثيقة.", 3),
        T("tiers.relance", "Relance des échues", "تذكير بالمتأخرات", "Texte de relance prêt à envoyer, avec le total échu et le solde.", "نص تذكير جاهز.", 3),
        T("tiers.marge", "Marge générée par client", "الهامش حسب الزبون", "Marge réalisée avec le client sur 12 mois (coût d'achat moyen).", "الهامش المحقق مع الزبون خلال 12 شهرا.", 3),
        // Achats
        A("achats.commandes", "Commandes fournisseurs", "طلبيات الموردين", "Brouillon, confirmation et envoi, modification tant que rien n'est reçu, date de livraison prévue.", "مسودة، تأكيد وإرسال، تعديل ما لم يستلم شيء، تاريخ التسليم المتوقع.", 1),
        A("achats.receptions", "Réceptions", "الاستلامات", "Réception totale ou partielle d'une commande, ou réception directe ; le stock et le coût moyen sont mis à jour.", "استلام كلي أو جزئي لطلبية أو استلام مباشر؛ يحدث المخزون والتكلفة.", 1),
        A("achats.factures", "Factures fournisseurs", "فواتير الموردين", "Facture du fournisseur sur ce qui a été reçu, échéance selon ses conditions.", "فاتورة المورد على ما تم استلامه، الاستحقاق حسب شروطه.", 1),
        A("achats.paiements", "Paiements fournisseurs", "دفع الموردين", "Payer une facture en une ou plusieurs fois (espèces, chèque, virement) avec sa référence.", "دفع فاتورة دفعة واحدة أو على دفعات مع المرجع.", 1, "achats.factures"),
        A("achats.lots", "Lots et DLC à la réception", "الحصص وتاريخ الصلاحية عند الاستلام", "N° de lot et date limite saisis à la réception des articles suivis par lot.", "رقم الحصة وتاريخ الصلاحية عند استلام المواد المتابعة بالحصص.", 2, "achats.receptions", "lots"),
        A("achats.retours", "Retours et avoirs fournisseurs", "المرتجعات وفواتير الإرجاع", "Retour de marchandise sur une réception, avoir du fournisseur sur une facture.", "إرجاع سلعة على استلام، وفاتورة إرجاع من المورد.", 2, "achats.receptions"),
        A("achats.reappro", "Réapprovisionnement", "إعادة التموين", "Articles sous le stock mini, quantités suggérées et commandes brouillon par fournisseur.", "المواد تحت الحد الأدنى، الكميات المقترحة وطلبيات مسودة لكل مورد.", 2, "achats.commandes"),
        A("achats.prix", "Comparaison des prix", "مقارنة الأسعار", "Dernier prix, prix moyen et écart par fournisseur pour chaque article acheté.", "آخر سعر ومتوسطه والفرق حسب المورد لكل مادة.", 2),
        A("achats.analyse", "Analyse et échéancier", "التحليل وجدول الدفعات", "Achats du mois, commandes en cours, dettes, délai réel et échéancier des paiements sur 30 jours.", "مشتريات الشهر، الطلبيات الجارية، الديون، جدول الدفعات.", 2),
        A("achats.da", "Demandes d'achat", "طلبات الشراء", "Demande interne à valider, puis transformée en commande fournisseur.", "طلب داخلي يصادق عليه ثم يحول إلى طلبية مورد.", 3, "achats.commandes"),
        A("achats.rapprochement", "Rapprochement", "المطابقة", "Commandé, reçu et facturé ligne par ligne, avec les écarts de quantité et de prix.", "المطلوب والمستلم والمفوتر سطرا بسطر مع الفروق.", 3),
        A("achats.relance", "Relance des livraisons", "تذكير بالتسليم", "Message prêt à envoyer au fournisseur pour les commandes en attente.", "رسالة جاهزة للمورد للطلبيات المنتظرة.", 3, "achats.commandes"),
        // Stocks
        K("stocks.ajustement", "Ajustement du stock", "تعديل المخزون", "Corriger la quantité d'un article avec un motif obligatoire (comptage, erreur, perte).", "تصحيح كمية مادة مع سبب إلزامي.", 1),
        K("stocks.mouvements", "Journal des mouvements", "سجل الحركات", "Entrées, sorties, ajustements et transferts, filtrés par type, article et période.", "المدخلات والمخرجات والتعديلات والتحويلات.", 1),
        K("stocks.articles", "Création et modification d'articles", "إنشاء وتعديل المواد", "Nouvel article, code-barres EAN-13, prix, TVA, stock mini et maxi, fournisseur habituel.", "مادة جديدة، الرمز الشريطي، الأسعار، الحدود.", 1),
        K("stocks.rebut", "Rebut et casse", "التالف والكسر", "Sortie définitive du stock avec son motif (casse, périmé, non conforme).", "خروج نهائي من المخزون مع السبب.", 2),
        K("stocks.inventaire", "Inventaires", "الجرد", "Comptage par dépôt ou par famille, écarts en quantité et en valeur, validation.", "العد حسب المستودع أو العائلة والمصادقة.", 2),
        K("stocks.transferts", "Transferts entre dépôts", "التحويل بين المستودعات", "Bon de transfert préparé puis validé : le stock passe d'un dépôt à l'autre.", "وصل تحويل يحضر ثم يصادق عليه.", 2, "warehouses"),
        K("stocks.lots", "Lots et DLC", "الحصص وتاريخ الصلاحية", "Lots par date limite, périmés et à surveiller, traçabilité (fournisseur, clients livrés), mise au rebut d'un lot.", "الحصص حسب الصلاحية والتتبع.", 2, "lots"),
        K("stocks.valorisation", "Valorisation", "التقييم", "Valeur du stock au coût moyen, par dépôt et par famille, articles dormants, rotation et couverture.", "قيمة المخزون بالتكلفة المتوسطة، المواد الراكدة.", 2),
        K("stocks.disponibilite", "Disponibilité et prévision", "التوفر والتوقع", "Stock en commande, consommation moyenne, rupture estimée et courbe du stock sur 30 jours.", "المخزون قيد الطلب، الاستهلاك، النفاد المتوقع.", 3),
        // Étiquettes
        Lb("etiquettes.articles", "Étiquettes des articles", "ملصقات المواد", "Étiquettes rayon et produit (nom, prix TTC, EAN-13) depuis le catalogue, file d'impression, aperçu, rouleau ou planche A4.", "ملصقات الرف والمنتج من الكتالوج مع المعاينة والطباعة.", 1),
        Lb("etiquettes.ean", "Attribution des codes EAN-13", "إسناد الرموز الشريطية", "Codes EAN-13 pour les articles vendus sans code-barres : préfixe GS1 de l'entreprise ou code interne 290.", "رمز شريطي للمواد بدون رمز: بادئة GS1 أو رمز داخلي 290.", 1),
        Lb("etiquettes.receptions", "Étiquettes des réceptions", "ملصقات الاستلامات", "Étiquettes lot et DLC des lignes d'une réception fournisseur.", "ملصقات الحصة والصلاحية لأسطر الاستلام.", 1, "purchases"),
        Lb("etiquettes.historique", "Historique des impressions", "سجل الطباعة", "Les 40 dernières impressions, réimprimables.", "آخر 40 طباعة مع إعادة الطباعة.", 1),
        Lb("etiquettes.lots", "Étiquettes des lots en stock", "ملصقات الحصص", "Étiquettes lot / DLC et QR de traçabilité des lots en stock.", "ملصقات الحصص و QR للتتبع.", 2, "lots"),
        Lb("etiquettes.fabrication", "Étiquettes de fabrication", "ملصقات الإنتاج", "Cartons et palettes d'un lot de fabrication ou d'un ordre d'atelier.", "كراتين ومنصات دفعة الإنتاج.", 2, "production"),
        Lb("etiquettes.logistique", "Cartons et palettes GS1", "الكراتين والمنصات GS1", "Étiquettes carton (GTIN-14) et palette SSCC, compteur SSCC partagé entre les postes.", "ملصقات الكرتون والمنصة SSCC.", 2),
        Lb("etiquettes.zpl", "Code ZPL pour étiqueteuse", "رمز ZPL", "Copie du code ZPL 203 dpi à envoyer à une étiqueteuse Zebra.", "نسخ رمز ZPL لطابعة الملصقات.", 3),
        // Pilotage
        Pl("pilotage.indicateurs", "Indicateurs et chiffre d'affaires", "المؤشرات ورقم الأعمال", "CA et marge de la période comparés à la période précédente, encours, dettes, trésorerie, stock, OF, taux de service, CA par jour sur 30 jours.", "رقم الأعمال والهامش مقارنة بالفترة السابقة، الديون، الخزينة، المخزون، الأوامر، نسبة الخدمة.", 1),
        Pl("pilotage.afaire", "À faire maintenant", "للقيام به الآن", "Les points d'attention de tous les espaces, groupés par espace, les plus urgents d'abord.", "نقاط الانتباه من كل الفضاءات مرتبة حسب الاستعجال.", 1),
        Pl("pilotage.flux", "Flux de la journée", "حركة اليوم", "Commandes à livrer, réceptions attendues, OF du jour, encaissements attendus.", "الطلبيات للتسليم، الاستلامات، أوامر اليوم، التحصيلات المنتظرة.", 2),
        // Rapports
        Rp("rapports.ventes", "Analyses des ventes", "تحليل المبيعات", "Ventes par famille, article, jour, vendeur, client, heure, mode de paiement, origine ; TVA collectée.", "المبيعات حسب العائلة والمادة واليوم والبائع والزبون والساعة وطريقة الدفع؛ الرسم المحصل.", 1),
        Rp("rapports.marge", "Chiffre d'affaires et marge", "رقم الأعمال والهامش", "CA net après avoirs, coût des ventes, marge brute par période et par article.", "رقم الأعمال الصافي والتكلفة والهامش حسب الفترة والمادة.", 1),
        Rp("rapports.sante", "Résultat et santé", "النتيجة والصحة المالية", "Marge brute moins dépenses et salaires, situation du jour (trésorerie, créances, stock, dettes) et signaux.", "الهامش ناقص المصاريف والأجور، ووضعية اليوم والمؤشرات.", 2),
        Rp("rapports.reglements", "Ventes et règlements", "المبيعات والتسديدات", "Encaissements par mode de paiement et ventes par jour (caisse, factures, espèces, carte, chèque, crédit).", "التحصيلات حسب الطريقة والمبيعات اليومية.", 1),
        Rp("rapports.stock", "Valeur du stock", "قيمة المخزون", "Valeur d'achat et de vente du stock par famille, dépôt et article, anomalies (sans coût, sans prix, à perte).", "قيمة المخزون حسب العائلة والمستودع والمادة.", 2),
        // Comptoir
        Cp("comptoir.sessions", "Sessions de caisse et clôture Z", "جلسات الصندوق والإغلاق Z", "Ouverture avec fond de caisse, apports et sorties d'espèces, billetage, clôture avec écart justifié, rapport Z et historique.", "الفتح برصيد، الإيداع والسحب، عد النقود، الإغلاق مع تبرير الفرق، تقرير Z والسجل.", 1),
        Cp("comptoir.pointcaisse", "Point de caisse", "نقطة الصندوق", "Récapitulatif d'une journée (ventes, encaissements, sorties), comptage des espèces, clôture de la journée (Z) et réouverture.", "ملخص اليوم (المبيعات، التحصيلات، المخرجات)، عد النقود، إغلاق اليوم وإعادة فتحه.", 1),
        Cp("comptoir.retours", "Retours et bons d'achat", "المرتجعات وقسائم الشراء", "Retour d'un ticket : argent rendu ou bon d'achat, remise en rayon, réception sans avoir, extournes et remboursements.", "إرجاع تذكرة: إعادة النقود أو قسيمة شراء، الإرجاع للرف، الاستلام دون فاتورة إرجاع، الإلغاء والتسديد.", 1),
        Cp("comptoir.depenses", "Dépenses de caisse", "مصاريف الصندوق", "Dépenses payées en espèces avec justificatif, sortie de la caisse ouverte ; registre de toutes les dépenses (approbation, paiement).", "المصاريف المدفوعة نقدا مع الوصل، الخروج من الصندوق المفتوح؛ سجل كل المصاريف.", 1),
        Cp("comptoir.promotions", "Promotions", "العروض الترويجية", "Promotions de caisse planifiées : remise %, prix barré, N pour M, lot, prix par quantité ; frise, effet estimé sur la marge.", "عروض الصندوق المبرمجة: خصم، سعر مشطوب، N مقابل M، حزمة، سعر بالكمية؛ الخط الزمني والأثر على الهامش.", 2),
        // Catalogue & prix
        Cg("catalogue.articles", "Articles et prestations", "المواد والخدمات", "Fiche commerciale de l'article : désignations français et arabe, référence, codes-barres et codes, famille et caractéristiques, unité et nature, prix, TVA, tarifs, conditionnements, photo ; archivage.", "البطاقة التجارية للمادة: التسميات بالفرنسية والعربية، المرجع، الرمز الشريطي، العائلة، الوحدة، السعر، الرسم، التعريفات، التعبئة، الصورة.", 1),
        Cg("catalogue.metier", "Catalogue métier", "كتالوج النشاط", "Fiche article propre à l'activité (supérette, habillement, pièces, pharmacie…) avec son aperçu en caisse et ses points à vérifier.", "بطاقة المادة الخاصة بالنشاط مع المعاينة في الصندوق.", 1),
        Cg("catalogue.tarifs", "Tarifs de vente", "تعريفات البيع", "Tarifs nommés des articles (Gros, Demi-gros…) et tarif habituel de chaque client.", "التعريفات المسماة للمواد والتعريفة المعتادة لكل زبون.", 2),
        Cg("catalogue.grilles", "Grilles tarifaires", "سلالم الأسعار", "Niveaux de prix, prix par niveau, paliers de quantité, recalcul depuis le coût, attribution des clients, simulation d'un panier.", "مستويات الأسعار، الشرائح، إعادة الحساب من التكلفة، ربط الزبائن.", 2),
        Cg("catalogue.prixmasse", "Changement de prix en masse", "تغيير الأسعار بالجملة", "Hausse ou baisse filtrée par famille, fournisseur ou marque, aperçu avant / après, application immédiate ou planifiée, étiquettes à réimprimer, historique.", "زيادة أو تخفيض حسب العائلة أو المورد، معاينة قبل / بعد، تطبيق فوري أو مبرمج.", 2),
        Cg("catalogue.gros", "Catalogue de gros", "كتالوج الجملة", "Fiche du grossiste : nom arabe, marque, conditionnements, prix par catégorie de client et coefficients, frais d'approche, emplacement, fournisseurs.", "بطاقة تاجر الجملة: الاسم العربي، العلامة، التعبئة، الأسعار حسب الفئة والمعاملات.", 2),
        Cg("catalogue.series", "Numéros de série", "الأرقام التسلسلية", "Recherche d'un appareil (garantie), ventes à compléter, enregistrement des numéros et suivi par article.", "البحث عن جهاز (الضمان)، المبيعات للإكمال، تسجيل الأرقام.", 2),
        Cg("catalogue.variantes", "Tailles et couleurs", "المقاسات والألوان", "Modèles en grille (taille × couleur) : création, grille de stock, ajout et modification des valeurs.", "نماذج في شبكة (مقاس × لون): الإنشاء، شبكة المخزون، إضافة القيم.", 2),
        Cg("catalogue.import", "Imports du catalogue", "استيراد الكتالوج", "Import d'articles depuis un fichier (Excel, CSV) vérifié avant enregistrement ; import d'un tarif fournisseur et table d'équivalences (pièces).", "استيراد المواد من ملف بعد التحقق؛ استيراد تعريفة المورد وجدول المعادلات.", 2),
        // Production
        Pd("production.of", "Ordres de fabrication", "أوامر التصنيع", "OF planifié, lancé, matières consommées, production déclarée avec lot et DLC, OF terminé.", "أمر تصنيع: البرمجة، الإطلاق، استهلاك المواد، التصريح بالإنتاج.", 1),
        Pd("production.nomenclatures", "Nomenclatures et gammes", "التركيبات والمسارات", "Composants pour un lot avec perte, opérations par poste, coût standard et marge.", "المكونات مع الضياع، العمليات حسب المركز، التكلفة المعيارية.", 1),
        Pd("production.couts", "Coût de revient", "سعر التكلفة", "Coût réel de l'OF (matières, main-d'œuvre et machine), écart avec le standard, clôture.", "التكلفة الحقيقية للأمر والفرق مع المعياري والإغلاق.", 2, "production.of"),
        Pd("production.planning", "Planning et postes de travail", "التخطيط ومراكز العمل", "OF sur 7 jours, décalage, charge de chaque poste par jour, surcharges.", "الأوامر على 7 أيام وحمولة المراكز.", 2, "production.of"),
        Pd("production.besoins", "Calcul des besoins (MRP)", "حساب الاحتياجات", "Besoins nets des OF ouverts, demandes d'achat groupées par fournisseur, OF de semi-finis.", "الاحتياجات الصافية وطلبات الشراء.", 2, "production.of", "purchases"),
        Pd("production.tracabilite", "Traçabilité des lots", "تتبع الحصص", "Lot produit : matières et lots consommés, clients livrés ; lot de matière : OF et lots produits.", "تتبع الحصص المنتجة والمستهلكة.", 2, "production.of", "lots"),
        // Trésorerie
        Z("tresorerie.journal", "Journal de trésorerie", "يومية الخزينة", "Encaissements et décaissements de tous les comptes, filtrés par sens, période, mode et tiers, avec le solde progressif.", "المقبوضات والمدفوعات لكل الحسابات مع الرصيد التراكمي.", 1),
        Z("tresorerie.operations", "Dépenses et recettes diverses", "المصاريف والإيرادات المتنوعة", "Opération de caisse ou de banque hors facture, avec catégorie, mode et pièce.", "عملية صندوق أو بنك خارج الفواتير.", 1),
        Z("tresorerie.virements", "Virements internes", "التحويلات الداخلية", "Virement entre comptes et approvisionnement de la caisse depuis la banque.", "تحويل بين الحسابات وتموين الصندوق.", 1),
        Z("tresorerie.echeances", "Échéances clients et fournisseurs", "الاستحقاقات", "Factures à encaisser et à payer par échéance (échues, semaine, mois), règlement d'une ou plusieurs factures.", "الفواتير للتحصيل والدفع حسب الاستحقاق.", 1),
        Z("tresorerie.cheques", "Chèques et effets", "الصكوك والسفاتج", "Portefeuille des chèques reçus, remise en banque avec bordereau, encaissement, impayé ; chèques et effets émis.", "محفظة الصكوك والإيداع والتحصيل وغير المدفوع.", 2),
        Z("tresorerie.prevision", "Prévision de trésorerie", "توقعات الخزينة", "Solde prévu sur 8 semaines, seuil d'alerte, salaires et charges fixes mensuels.", "الرصيد المتوقع على 8 أسابيع وعتبة التنبيه.", 2),
        Z("tresorerie.rapprochement", "Rapprochement bancaire", "المطابقة البنكية", "Relevé collé, rapprochement automatique, écritures manquantes et validation du relevé.", "مطابقة كشف البنك مع القيود.", 2),
        Z("tresorerie.relance", "Relance des clients", "تذكير الزبائن", "Texte de relance des factures sélectionnées, prêt à coller dans l'e-mail ou WhatsApp.", "نص تذكير جاهز للفواتير المحددة.", 3),
        // Personnel
        Ps("personnel.salaries", "Salariés, contrats et absences", "الأجراء والعقود والغيابات", "Dossier du salarié (état civil, NSS, NIN, RIB), départ et réintégration, contrats CDI, CDD, essai, stage ou saisonnier et leur clôture, demandes d'absence et de congé avec approbation et solde de congés, fiche salarié, attestation et certificat de travail.", "ملف الأجير (الحالة المدنية، الضمان الاجتماعي، RIB)، المغادرة وإعادة الإدماج، العقود وإنهاؤها، طلبات الغياب والعطل مع الموافقة والرصيد، بطاقة الأجير وشهادات العمل.", 1),
        Ps("personnel.paie", "Paie et déclarations", "الأجور والتصريحات", "Paie du mois calculée depuis les contrats et les absences : primes, indemnités et retenues, IEP, CNAS, IRG ; validation, bulletins A4, état d'émargement, journal, paiements en trésorerie (salaires, CNAS, IRG), états mensuels et déclaration annuelle des salaires.", "أجور الشهر من العقود والغيابات: المنح والاقتطاعات، IEP، CNAS، IRG؛ المصادقة، كشوف الأجور، قائمة التوقيع، الدفع في الخزينة، الحالات الشهرية والتصريح السنوي بالأجور.", 1, "personnel.salaries"),
        Ps("personnel.planning", "Planning du personnel", "جدول الموظفين", "Salon : horaires de la semaine par employée, horaire d'un jour et repos, absences avec remplaçante pour les rendez-vous, occupation par les rendez-vous, impression de la semaine.", "الصالون: توقيت الأسبوع لكل موظفة، توقيت اليوم والراحة، الغيابات مع البديلة، الانشغال بالمواعيد، طباعة الأسبوع.", 2),
        Ps("personnel.commissions", "Commissions", "العمولات", "Salon : commissions du mois par catégorie de prestation et sur les ventes de produits, bonus de palier, barème, fiche par employée, paiement marqué après la clôture du mois.", "الصالون: عمولات الشهر حسب فئة الخدمة وبيع المنتجات، مكافأة المستوى، السلم، بطاقة لكل موظفة، تأشير الدفع بعد نهاية الشهر.", 2),
    };

    /// <summary>Les clés des modules prêts.</summary>
    public static IReadOnlyList<string> ReadyKeys => All.Where(m => m.Ready).Select(m => m.Key).ToArray();

    /// <summary>Les réglages par défaut : profil « tout », modules prêts hors modules inactifs par défaut.</summary>
    public static ModuleSettings Defaults =>
        new ModuleSettings(0, "tout", ReadyKeys.Where(k => !OffByDefault.Contains(k)).ToArray(), null, null, Array.Empty<string>(), 3, null);

    /// <summary>Clés des activités métier (hors commerce de détail et « tout activer »).</summary>
    public static IReadOnlyList<string> TradeKeys => Activities
        .Where(a => a.Key != "detail" && a.Key != "tout").Select(a => a.Key).ToArray();

    /// <summary>Un profil d'inscription devient un métier ; inconnu = commerce de détail.</summary>
    public static string? SetupTradeKey(string? setupTrade) =>
        setupTrade switch { null or "" or "autre" => null, "electro" => "tech", _ => TradeKeys.Contains(setupTrade) ? setupTrade : null };

    /// <summary>
    /// Returns the modules ticked for an activity. "tout" is handled first because its preset lists
    /// an empty module array; it gets every ready module instead. Any other key is looked up with
    /// First, so a key not in Activities throws InvalidOperationException. ProfileModules avoids
    /// this by resolving the preset before it calls here. Example: "detail" gives the Core modules
    /// plus treasury and expenses, that is pos, credit, purchases, labels, treasury and expenses.
    /// </summary>
    public static IReadOnlyList<string> PresetModules(string activity) =>
        activity == "tout" ? ReadyKeys : Activities.First(a => a.Key == activity).Modules;

    /// <summary>
    /// Builds a point-of-sale feature in the "caisse" space under module "pos". AlwaysOn treats
    /// "pos" as always on, so these features are dropped only by the off list or a missing
    /// prerequisite. Each key built here starts with "pos.", which is the prefix CaisseFeatures
    /// filters on. Several entries require pos.client, so switching that one off also removes the
    /// credit, documents, quotes and loyalty features. pos.credit additionally needs the "credit"
    /// module enabled.
    /// </summary>
    private static FeatureInfo F(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "caisse", "pos", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a sales feature in the "ventes" space with module "ventes". That string is not a key
    /// in All, so AlwaysOn returns true and module choice never hides these features. Only their
    /// level and their prerequisites do. For example, ventes.avoirs is removed when ventes.factures
    /// is off, and ventes.relance is removed when ventes.encaissement is off.
    /// </summary>
    private static FeatureInfo V(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "ventes", "ventes", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a customer and supplier feature with module "tiers". That string is not a module key
    /// in All, so these features are on whatever modules are enabled. The exception is
    /// tiers.fournisseurs, which lists the "purchases" module as a prerequisite. Effective
    /// therefore drops it whenever purchases is not among the enabled modules.
    /// </summary>
    private static FeatureInfo T(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "tiers", "tiers", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a purchasing feature in the "achats" space, gated by the "purchases" module: with
    /// purchases disabled, none of them reach the initial set in Effective. Some also need another
    /// purchase feature, as achats.paiements needs achats.factures. achats.lots also needs the
    /// "lots" module, so enabling purchases without lots leaves it off.
    /// </summary>
    private static FeatureInfo A(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "achats", "purchases", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a treasury feature in the "tresorerie" space, gated by the "treasury" module. None of
    /// the entries built here lists a prerequisite, so once treasury is enabled only the
    /// level-based off list can remove them. For example, at level 2 the level-3 entry
    /// tresorerie.relance is switched off.
    /// </summary>
    private static FeatureInfo Z(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "tresorerie", "treasury", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a label-printing feature in the "etiquettes" space, gated by the "labels" module.
    /// Some entries also depend on other modules through their requirements. etiquettes.receptions
    /// needs purchases, etiquettes.lots needs lots and etiquettes.fabrication needs production.
    /// With labels on and production off, the fabrication labels are dropped while the others stay.
    /// </summary>
    private static FeatureInfo Lb(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "etiquettes", "labels", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a production feature gated by the "production" module only; the "workshop" module
    /// does not affect these entries. Four entries require production.of, so switching
    /// production.of off cascades to costs, planning, requirements and traceability.
    /// production.besoins also needs purchases, and production.tracabilite also needs lots.
    /// </summary>
    private static FeatureInfo Pd(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "production", "production", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a dashboard feature with module "pilotage". That is not a module key in All, so these
    /// features are always eligible. No entry here has a prerequisite, so only the level filter can
    /// remove them: pilotage.flux, at level 2, is switched off at level 1.
    /// </summary>
    private static FeatureInfo Pl(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "pilotage", "pilotage", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a report feature with module "rapports". This is not a module key in All, so AlwaysOn
    /// keeps them eligible whatever modules are enabled. There are no prerequisites, so a level-1
    /// profile keeps the sales, margin and payments reports and switches off rapports.sante and
    /// rapports.stock.
    /// </summary>
    private static FeatureInfo Rp(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "rapports", "rapports", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a counter back-office feature with module "comptoir". That is not a module key in
    /// All, so these features do not depend on the pos module or any other enabled module. Without
    /// prerequisites, only comptoir.promotions, at level 2, is removed at level 1.
    /// </summary>
    private static FeatureInfo Cp(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "comptoir", "comptoir", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a staff feature in the "personnel" space, gated by the "hr" module. ProfileModules
    /// leaves hr out at level 2, so every feature built here disappears from a level-2 profile,
    /// whatever its own level. personnel.paie also requires personnel.salaries, so switching the
    /// latter off removes payroll too.
    /// </summary>
    private static FeatureInfo Ps(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "personnel", "hr", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a catalogue and pricing feature with module "catalogue", which is not a key in All,
    /// so AlwaysOn keeps these eligible regardless of module choice. None of the entries built here
    /// lists a prerequisite. Their only filter is the level: at level 1 only catalogue.articles and
    /// catalogue.metier remain.
    /// </summary>
    private static FeatureInfo Cg(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "catalogue", "catalogue", label, ar, d, dAr, level, requires, true);
    /// <summary>
    /// Builds a stock feature with module "stocks". This string is not a module key in All (the
    /// stock modules are warehouses, lots, serials and so on), so these features are always
    /// eligible. Module dependence comes only from requirements: stocks.transferts needs warehouses
    /// and stocks.lots needs lots.
    /// </summary>
    private static FeatureInfo K(string key, string label, string ar, string d, string dAr, int level, params string[] requires) =>
        new(key, "stocks", "stocks", label, ar, d, dAr, level, requires, true);

    /// <summary>La caisse est toujours active, comme toute clé qui n'est pas
    /// celle d'un module.</summary>
    public static bool AlwaysOn(string module) => module == "pos" || !All.Any(m => m.Key == module);

    /// <summary>Les modules actifs d'un profil à un niveau donné.</summary>
    public static IReadOnlyList<string> ProfileModules(string activity, int level)
    {
        // An unknown or mistyped activity key falls back to the "tout" preset instead of throwing.
        // Every later lookup therefore works with a key that exists in Activities.
        var preset = Activities.FirstOrDefault(x => x.Key == activity)
          ?? Activities.First(x => x.Key == "tout");
        // preset.Key is taken rather than the raw argument, so PresetModules always finds its
        // preset. For "tout" this yields the ready modules, not the preset's empty list.
        var modules = PresetModules(preset.Key);
        // Level 1 uses the preset's essential modules, or just pos when none are given; it does
        // not intersect them with the preset's module list. Level 2 removes hr from the preset's
        // modules. Any other level, including 0, negative values or 3, returns the full list.
        // Profiles calls this for levels 1, 2 and 3 of each activity, and pairs it with
        // ProfileOff. ProfileOff clamps the level to 1–3 and switches off every feature above it:
        // level 2 turns off all level-3 features, level 1 turns off levels 2 and 3.
        IEnumerable<string> keys = level switch
        {
            1 => preset.Essential ?? new[] { "pos" },
            2 => modules.Where(k => k != "hr"),
            _ => modules,
        };
        // Les modules inactifs par défaut le restent, même par le profil « tout ».
        keys = keys.Where(k => !OffByDefault.Contains(k));
        // Selecting from All rather than returning keys directly does three things. It puts the
        // result in catalogue order, drops keys that are not modules or not ready, and removes
        // duplicates. Example for "gros" at level 3: pos, credit, purchases, warehouses, lots,
        // labels, treasury, expenses, hr, packaging. At level 2 hr is removed. At level 1 only
        // pos, credit and purchases remain.
        return All.Where(m => m.Ready && keys.Contains(m.Key)).Select(m => m.Key).ToArray();
    }
    /// <summary>Les fonctions à retirer à un niveau donné.</summary>
    public static IReadOnlyList<string> ProfileOff(int level) =>
        Features.Where(f => f.Level > Math.Clamp(level, 1, 3)).Select(f => f.Key).ToArray();
    /// <summary>Tous les profils (activité × niveau).</summary>
    public static IReadOnlyList<FeatureProfile> Profiles =>
        Activities.SelectMany(a => new[] { 1, 2, 3 }.Select(l =>
            new FeatureProfile(a.Key, l, ProfileModules(a.Key, l), ProfileOff(l))))
        .ToArray();

    /// <summary>Les fonctions réellement actives pour un réglage : modules actifs
    /// moins les fonctions désactivées, puis celles dont un prérequis manque.
    /// Les fonctions d'un espace sans module restent allumées.</summary>
    public static IReadOnlyList<string> Effective(IReadOnlyList<string> enabledModules, IReadOnlyList<string> off)
    {
        // Sets give constant-time membership tests inside the loop below. Unlike off,
        // enabledModules has no fallback for null.
        var mods = enabledModules.ToHashSet();
        // A null off list is treated as empty, so no feature is switched off explicitly.
        var o = (off ?? Array.Empty<string>()).ToHashSet();
        // Seeds the active set with every ready feature that is not in the off list and whose
        // module is enabled or always on. Always on means "pos", or any module string that is not
        // a key in All. For example, with modules {pos, credit} the pos, sales, customer,
        // dashboard, report, counter, catalogue and stock features are seeded. The purchase,
        // treasury, label, production and staff features are left out.
        var on = Features.Where(f => f.Ready && !o.Contains(f.Key) && (AlwaysOn(f.Module) || mods.Contains(f.Module))).Select(f => f.Key).ToHashSet();
        // Prerequisites are checked repeatedly until nothing changes. Removing one feature can
        // break another that needs it, and a single pass in declaration order would miss a
        // dependent listed before its prerequisite.
        var changed = true;
        // Each pass that sets changed removes at least one key from a finite set, so the loop
        // always ends. At most there is one pass per removed feature, plus a final pass that
        // removes nothing.
        while (changed)
        {
            // Reset before each pass, so the loop stops after the first pass that removes nothing.
            changed = false;
            // Iterates over a snapshot array so that keys can be removed from on during the pass.
            // A requirement that is a feature key must itself be active; any other requirement is
            // looked up among the enabled modules. Example: modules {pos, credit}, off
            // {pos.client}. Pass 1 removes pos.credit, pos.documents, pos.quotes and pos.loyalty,
            // which need pos.client. It also removes tiers.fournisseurs, which needs purchases,
            // and stocks.transferts and stocks.lots, which need modules that are off. Pass 2
            // removes nothing.
            foreach (var f in Features.Where(f => on.Contains(f.Key)).ToArray())
                if (f.Requires.Any(r => Features.Any(x => x.Key == r) ? !on.Contains(r) : !mods.Contains(r))) { on.Remove(f.Key); changed = true; }
        }
        // The result is rebuilt from Features, not from the hash set, so keys come out in
        // catalogue order with no duplicates. CaisseFeatures relies on this overload after adding
        // pos to the enabled modules, then keeps only the "pos." keys.
        return Features.Where(f => on.Contains(f.Key)).Select(f => f.Key).ToArray();
    }

    /// <summary>Les fonctions actives pour des réglages.</summary>
    public static IReadOnlyList<string> Effective(ModuleSettings s) => Effective(s.Enabled, s.Off);

    /// <summary>Features actives pour un poste caisse. Le module « Caisse » est obligatoire.</summary>
    public static IReadOnlyList<string> CaisseFeatures(ModuleSettings s) =>
        Effective(new[] { "pos" }.Concat(s.Enabled).ToArray(), s.Off).Where(k => k.StartsWith("pos.", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Resolves a display label by looking up feature keys first, then module keys. If neither
    /// matches, it returns the key itself, so it never returns null. Feature keys contain a dot and
    /// module keys do not, so a key cannot match both tables. An unknown key such as "abc" comes
    /// back unchanged.
    /// </summary>
    private static string Name(string key) => Features.FirstOrDefault(f => f.Key == key)?.Label ?? All.FirstOrDefault(m => m.Key == key)?.Label ?? key;

    /// <summary>
    /// Validates a requested change against the default settings, forwarding the version, timestamp
    /// and identifier unchanged to the overload that takes explicit base settings. Defaults is
    /// recomputed on each access: profile "tout", every ready module except those off by default,
    /// and level 3. Each call therefore starts from a fresh settings object.
    /// </summary>
    public static ModuleSettings Validate(ChangeModuleSettings? r, int version, DateTimeOffset at, Guid by) => Validate(r, Defaults, version, at, by);
}
