// Left out of the build (Compile Remove src/Unbuilt/**). From Commerce.ProductImportPlan.cs, PlanImportAsync's local RuleFromRowAsync:
// the lines it held on another import model (ImportRow.MaySupply, ReorderRule.MaySupply, ReorderRuleRules, rulesMaySupply
// exist nowhere); the built body reads Core's ImportRow.StockMinMilli and ReorderRule/ReorderRules.Validate.
#if false
            if (r.MaySupply != null && r.MaySupply != 1 && r.MaySupply != 2)
                return (null, "Valeur de peut-s’approvisionner inconnue (attendu 1 ou 2). / قيمة يمكن تموينه غير معروفة (المنتظر 1 أو 2).");
            if (r.StockMinMilli is not > 0 && r.MaySupply is null) return (null, null);
            if (!stocked) return (null, "Un article non géré en stock ne peut pas avoir de seuil de réapprovisionnement. / المادة غير المسيرة في المخزون لا يمكن أن يكون لها عتبة تموين.");
            if (!await ReadyAsync()) return (null, "Des colonnes de stock mini ou de « peut-s’approvisionner » sont présentes mais les réglages ne sont pas encore prêts — relancez quand l’écran des options a été ouvert au moins une fois (ou retirez les deux colonnes si vous n’utilisez pas ces réglages). / أعمدة الحد الأدنى للمخزون أو « يمكن تموينه » موجودة لكن الإعدادات غير جاهزة بعد — أعد المحاولة بعد فتح شاشة الخيارات مرة واحدة على الأقل (أو احذف العمودين إن لم تستعمل هذه الإعدادات).");
            decimal? facility = null;
            if (matching && !rulesMaySupply.TryGetValue(productId, out facility))
            {
                ReorderRule? prior = allRules is null
                    ? await tx.FindReorderRuleAsync(productId, ct)
                    : allRules.FirstOrDefault(x => x.ProductId == productId);
                if (allRules is null) allRules = [.. await tx.ListReorderRulesAsync(ct)];
                facility = prior?.MaySupply;
                rulesMaySupply[productId] = facility;
            }
            int minMilli = r.StockMinMilli ?? 0;
            decimal mayNow = r.MaySupply is 1 or 2 ? r.MaySupply.Value : (facility ?? 1m);
            var rule = new ReorderRule(productId, minMilli, mayNow, false, false);
            return ReorderRuleRules.Compatible(rule) is RuleException ex
                ? (null, "Le stock minimum et le taux de facilité signalés sur cet article sont incohérents ensemble (l’inventaire sortirait en faux négatifs). / الحد الأدنى للمخزون ونسبة التسهيل المُبلغ عنهما عند هذه المادة غير متناسقين معا (الجرد سيخرج سلبا خاطئا).")
                : (rule, null);
#endif
