/*
 * Exposes HTTP handlers for fabrication orders, workers and their payments, import files,
 * fabrication photos, legacy-data recovery, backups, document numbering and stock settings. Every
 * handler resolves the caller's scope with ApiScope(c) and hands it to a Commerce or BackupActions
 * method. Most handlers return that method's task or value unchanged. Command-style handlers
 * unpack a Command envelope into its CommandId and Request. The three printable sheets fetch the
 * record, the company profile and the document settings in turn, then render HTML in Arabic or
 * French. Backup handlers that take a body parse the JSON themselves, and two of them refuse
 * requests whose HttpContext.Items hold a "distant" key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Http;

public partial class Program {
    private sealed partial class ServerContext
    {
        /// <summary>
        /// Search text q and filter are passed through untouched. No trimming or null check happens
        /// here, so FabricationAsync decides what an empty or null query means.
        /// </summary>
        internal Task<FabBoard> Fabrication(string? q, string? filter, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationAsync(ApiScope(c), q, filter, ct);
        }

        internal Task<FabSettingsView> FabricationSettings(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationSettingsAsync(ApiScope(c), ct);
        }

        /// <summary>
        /// The envelope is taken apart here: its CommandId and its Request payload travel to the
        /// service as separate arguments. Every later Command&lt;T&gt; handler in this class does
        /// the same.
        /// </summary>
        internal Task<FabSettingsView> ChangeFabricationSettings(Command<ChangeFabSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ChangeFabricationSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// Both bounds are optional and forwarded as-is. Whether a missing from or to means an open
        /// range is settled by FabricationStatsAsync, not here.
        /// </summary>
        internal Task<FabStats> FabricationStats(DateOnly? from, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationStatsAsync(ApiScope(c), from, to, ct);
        }

        internal Task<FabOrderView> FabricationOrder(Guid id, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationOrderAsync(ApiScope(c), id, ct);
        }

        internal Task<FabOrder> CreateFabOrder(Command<CreateFabOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CreateFabOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabOrder> EditFabOrder(Command<EditFabOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.EditFabOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabOrder> FabStep(Command<FabStepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabStepAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabOrder> AddFabStep(Command<AddFabStep> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.AddFabStepAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabPaymentResult> FabDeposit(Command<FabDepositRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabDepositAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabPaymentResult> ReverseFabPayment(Command<ReverseFabPayment> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ReverseFabPaymentAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabCancelResult> CancelFabOrder(Command<CancelFabOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CancelFabOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabDeliveryResult> DeliverFabOrder(Command<DeliverFabOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.DeliverFabOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// The envelope is typed Command&lt;object&gt; because only its CommandId is used. Whatever
        /// payload the client sends is ignored and never reaches MigrateFurnitureAsync.
        /// </summary>
        internal Task<FabMigration> MigrateFurniture(Command<object> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.MigrateFurnitureAsync(ApiScope(c), cmd.CommandId, ct);
        }

        internal Task<FabReceipt> FabricationReceipt(Guid id, Guid paymentId, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationReceiptAsync(ApiScope(c), id, paymentId, ct);
        }

        /// <summary>
        /// The three awaits run one after another in this order. If the receipt lookup throws, the
        /// company profile and document settings are never fetched, and the exception propagates to
        /// the caller.
        /// </summary>
        internal async Task<IResult> FabricationReceiptSheet(Guid id, Guid paymentId, string? lang, HttpContext c, Commerce svc, CancellationToken ct) {
            Scope s = ApiScope(c);
            FabReceipt r = await svc.FabricationReceiptAsync(s, id, paymentId, ct);
            CompanyProfile co = await svc.CompanyAsync(s, ct);
            // Only the exact string "ar" selects Arabic. Null, "AR", "en" or any other value falls
            // back to "fr", so the renderer only ever receives one of these two codes.
            string lg = lang == "ar" ? "ar" : "fr";
            DocSettingsView ds = await svc.DocSettingsAsync(s, ct);
            // The charset is stated explicitly so browsers decode the rendered Arabic text and
            // accented French characters as UTF-8.
            return Results.Content(FabricationPrint.Receipt(r, co, lg, ds.Settings), "text/html; charset=utf-8");
        }

        internal Task<WorkersView> Workers(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkersAsync(ApiScope(c), ct);
        }

        internal Task<FabWorker> SaveWorker(Command<SaveFabWorker> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SaveWorkerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabWorkerRate> SaveWorkerRate(Command<SaveFabWorkerRate> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SaveWorkerRateAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<IReadOnlyList<FabWorkerJob>> WorkerJobs(Guid? worker, DateOnly? from, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkerJobsAsync(ApiScope(c), worker, from, to, ct);
        }

        internal Task<FabWorkerJob> CountWorkerJob(Command<CountFabWorkerJob> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CountWorkerJobAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabWorkerJob> CancelWorkerJob(Command<CancelFabWorkerJob> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CancelWorkerJobAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabWorkersStats> WorkersStats(DateOnly? from, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkersStatsAsync(ApiScope(c), from, to, ct);
        }

        internal Task<FabWorkerStatement> WorkerStatement(Guid id, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkerStatementAsync(ApiScope(c), id, to, ct);
        }

        internal Task<IReadOnlyList<FabWorkerPayment>> WorkerPayments(Guid id, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkerPaymentsAsync(ApiScope(c), id, ct);
        }

        internal Task<WorkerPaymentResult> WorkerAdvance(Command<FabWorkerAdvance> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkerAdvanceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<WorkerPaymentResult> ReverseWorkerAdvance(Command<ReverseFabWorkerAdvance> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ReverseWorkerAdvanceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<WorkerPaymentResult> SettleWorker(Command<SettleFabWorker> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SettleWorkerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<WorkerPaymentResult> CancelWorkerSettlement(Command<CancelFabWorkerSettlement> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CancelWorkerSettlementAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabWorkerReceipt> WorkerReceipt(Guid paymentId, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.WorkerReceiptAsync(ApiScope(c), paymentId, ct);
        }

        /// <summary>
        /// Follows the same sequence as FabricationReceiptSheet, with the same "ar"/"fr" fallback.
        /// The worker receipt is looked up by payment id alone, with no worker or order id.
        /// </summary>
        internal async Task<IResult> WorkerReceiptSheet(Guid paymentId, string? lang, HttpContext c, Commerce svc, CancellationToken ct) {
            Scope s = ApiScope(c);
            FabWorkerReceipt r = await svc.WorkerReceiptAsync(s, paymentId, ct);
            CompanyProfile co = await svc.CompanyAsync(s, ct);
            string lg = lang == "ar" ? "ar" : "fr";
            DocSettingsView ds = await svc.DocSettingsAsync(s, ct);
            return Results.Content(WorkerPrint.Receipt(r, co, lg, ds.Settings), "text/html; charset=utf-8");
        }

        internal Task<ImpListView> Imports(DateOnly? from, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ImportsAsync(ApiScope(c), from, to, ct);
        }

        internal Task<ImpFileView> Import(Guid id, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ImportAsync(ApiScope(c), id, ct);
        }

        internal Task<ImpFileView> SaveImport(Command<SaveImpFile> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SaveImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// The bare request is taken here, with no Command envelope, so no command id reaches
        /// ImportPreviewAsync. SaveImport, by contrast, receives the same SaveImpFile inside a
        /// Command.
        /// </summary>
        internal Task<ImpResult> ImportPreview(SaveImpFile request, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ImportPreviewAsync(ApiScope(c), request, ct);
        }

        internal Task<ImpFileView> ComputeImport(Command<ImpStateChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ComputeImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<ImpFileView> ReopenImport(Command<ImpStateChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ReopenImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<ImpFileView> CancelImport(Command<ImpStateChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CancelImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<ImpReceivePreview> ImportReceivePreview(ReceiveImport request, HttpContext c, Commerce svc, CancellationToken ct) {
            // The header is set before the service call, so it stays on the response even if the
            // preview is returned. no-store stops the browser or a proxy from reusing an earlier
            // preview.
            c.Response.Headers.CacheControl = "no-store";
            return svc.ImportReceivePreviewAsync(ApiScope(c), request, ct);
        }

        internal Task<ImpFileView> ReceiveImport(Command<ReceiveImport> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ReceiveImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<ImpFileView> UnreceiveImport(Command<ImpStateChange> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.UnreceiveImportAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// Renders the import file through ImportPrint.Sheet. The record comes from the same
        /// ImportAsync call that the Import handler uses.
        /// </summary>
        internal async Task<IResult> ImportSheet(Guid id, string? lang, HttpContext c, Commerce svc, CancellationToken ct) {
            Scope s = ApiScope(c);
            ImpFileView f = await svc.ImportAsync(s, id, ct);
            CompanyProfile co = await svc.CompanyAsync(s, ct);
            string lg = lang == "ar" ? "ar" : "fr";
            DocSettingsView ds = await svc.DocSettingsAsync(s, ct);
            return Results.Content(ImportPrint.Sheet(f, co, lg, ds.Settings), "text/html; charset=utf-8");
        }

        internal Task<FabMeasures> FabricationMeasures(Guid customerId, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.FabricationMeasuresAsync(ApiScope(c), customerId, ct);
        }

        internal Task<FabPhoto> AddFabPhoto(Command<AddFabPhoto> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.AddFabPhotoAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<FabPhoto> DeleteFabPhoto(Command<DeleteFabPhoto> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.DeleteFabPhotoAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal async Task<IResult> FabricationPhoto(Guid id, Guid photoId, HttpContext c, Commerce svc, CancellationToken ct) {
            (FabPhoto Photo, byte[] Data)? f = await svc.FabricationPhotoAsync(ApiScope(c), id, photoId, ct);
            // The service returns a nullable tuple. Null means no photo with this id and photoId
            // pair was found, and the handler answers 404.
            bool found = !(f == null);
            IResult result;
            if (!found)
            {
                result = Results.NotFound();
            }
            else
            {
                // These headers are only added on the success branch, so a 404 response carries
                // neither of them.
                c.Response.Headers.CacheControl = "private, no-store";
                // nosniff tells the browser to use the stored ContentType as given instead of
                // inferring a type from the bytes.
                c.Response.Headers["X-Content-Type-Options"] = "nosniff";
                // The bytes and the MIME type both come from the service tuple. The declared type
                // is whatever ContentType was stored with the photo.
                result = Results.File(f.Value.Data, f.Value.Photo.ContentType);
            }
            return result;
        }

        internal Task<ModulesView> Modules(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ModulesAsync(ApiScope(c), ct);
        }

        internal IResult RepriseDossiers(HttpContext c) {
            // The role check runs before anything else. A non-manager gets a 403 RuleException
            // with a bilingual message, and no legacy lookup is made.
            if (ApiScope(c).Role != Role.Manager) throw new RuleException("FORBIDDEN", "La reprise de l’ancien Evsaria est réservée au responsable. / استرجاع بيانات دوليسوفت القديم مخصص للمسؤول.", 403);
            // Availability depends only on whether Exporter() returns non-null. Search() is called
            // only when it does.
            bool dispo = RepriseAncien.Exporter() != null;
            // When nothing is available, an empty array is sent instead of null, so the client
            // always gets a list. The cast lets both branches of the conditional share one type.
            return Results.Ok(new
            {
                disponible = dispo,
                dossiers = (IReadOnlyList<AncienDossier>)(dispo ? RepriseAncien.Search() : Array.Empty<AncienDossier>())
            });
        }

        internal IResult RepriseProgressView(HttpContext c) {
            // The result is discarded. The call is kept so that whatever ApiScope enforces still
            // runs before progress is exposed.
            ApiScope(c);
            // Progress changes while a recovery runs, so caching is disabled to make each poll
            // fetch the current state.
            c.Response.Headers.CacheControl = "no-store";
            return Results.Ok(RepriseProgress.View());
        }

        internal BackupActionsView BackupView(HttpContext c, BackupActions b) {
            return b.View(ApiScope(c));
        }

        internal BackupJobView Backup(HttpContext c, BackupActions b) {
            return b.Backup(ApiScope(c));
        }

        /// <summary>
        /// The JSON body is optional. If it is absent, or its Heure field is missing, heure stays
        /// null and is passed to Schedule unchanged.
        /// </summary>
        internal async Task<BackupJobView> BackupSchedule(HttpContext c, BackupActions b) {
            string heure = null;
            long? len = c.Request.ContentLength;
            // The body is read only when ContentLength is present and positive. A request with no
            // Content-Length header, or a length of 0, skips parsing even if bytes follow.
            if (len.HasValue && len.GetValueOrDefault() > 0L)
            {
                try
                {
                    // A body that is the JSON literal null yields a null request, and the
                    // null-conditional operator turns that into a null heure rather than an
                    // exception.
                    heure = (await c.Request.ReadFromJsonAsync<BackupScheduleRequest>(default(CancellationToken)))?.Heure;
                }
                catch (JsonException)
                {
                    // Malformed JSON becomes a 422 RuleException instead of surfacing as an
                    // unhandled JsonException.
                    throw new RuleException("INVALID_REQUEST", "Demande illisible. / الطلب غير مقروء.", 422);
                }
            }
            // The scope is resolved only after the body has been read. A malformed body is
            // therefore rejected with 422 before ApiScope runs.
            return b.Schedule(ApiScope(c), heure);
        }

        internal async Task<IResult> BackupDropOld(HttpContext c, BackupActions b, CancellationToken ct) {
            // Only the presence of the "distant" key matters; its value is never read. The check
            // runs before the body is parsed and before ApiScope is resolved.
            if (c.Items.ContainsKey("distant")) throw new RuleException("REMOTE_FORBIDDEN", "Action réservée à un poste du magasin. / إجراء مخصص لجهاز في المحل.", 403);
            // The body is read as a raw JsonElement using BuiltinBackup.RequestJson options. The
            // "name" and "confirm" fields are then pulled out of it with getText.
            JsonElement req = await c.Request.ReadFromJsonAsync<JsonElement>(BuiltinBackup.RequestJson, default(CancellationToken));
            // The element is wrapped in a JsonBody local because getText takes it by ref. Both
            // field reads share this one instance.
            JsonBody tmp = new JsonBody { Root = req };
            return Results.Ok(await b.DropOldAsync(ApiScope(c), getText("name", ref tmp), getText("confirm", ref tmp), ct));
        }

        internal IResult BackupDismissNotice(HttpContext c, BackupActions b) {
            // DismissNotice returns nothing. The reply is a fixed object with dlgouette set to
            // true, sent once the call completes without throwing.
            b.DismissNotice(ApiScope(c));
            return Results.Ok(new
            {
                dlgouette = true
            });
        }

        internal async Task<IResult> BackupSettings(HttpContext c, BackupActions b) {
            // Like BackupDropOld, this refuses any request marked "distant" before the body is
            // parsed.
            if (c.Items.ContainsKey("distant")) throw new RuleException("REMOTE_FORBIDDEN", "Les sauvegardes se règlent depuis un poste du magasin, pas à distance. / النسخ الاحتياطي يضبط من جهاز في المحل، وليس عن بعد.", 403);
            BackupSettingsRequest req;
            try
            {
                req = await c.Request.ReadFromJsonAsync<BackupSettingsRequest>(BuiltinBackup.RequestJson, default(CancellationToken));
            }
            catch (JsonException ex)
            {
                // The parser's own message is appended to the 422 text. Unlike the other messages
                // in this class, this one carries no Arabic part.
                throw new RuleException("INVALID_REQUEST", "Réglages invalides : " + ex.Message, 422);
            }
            // A JSON null body yields null, which is replaced by a request with all five fields
            // null. Settings therefore always receives a non-null object.
            return Results.Ok(b.Settings(ApiScope(c), req ?? new BackupSettingsRequest(null, null, null, null, null)));
        }

        internal Task<DocumentNumberingView> DocumentNumbering(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.DocumentNumberingAsync(ApiScope(c), ct);
        }

        internal Task<DocumentNumberingView> ChangeDocumentNumbering(Command<ChangeDocumentNumbering> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ChangeDocumentNumberingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<StockRegularizationsView> StockRegularizations(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.StockRegularizationsAsync(ApiScope(c), ct);
        }

        internal Task<StockOverrideSettings> ChangeStockOverrideSettings(Command<ChangeStockOverrideSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ChangeStockOverrideSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<StockRegularization> ResolveStockRegularization(Command<ResolveStockRegularization> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ResolveStockRegularizationAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<StockPinStatus> StockPinStatus(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.StockPinStatusAsync(ApiScope(c), ct);
        }

        /// <summary>
        /// The request arrives bare, with no Command envelope, so no command id is passed to
        /// IssueStockApprovalAsync.
        /// </summary>
        internal Task<StockApprovalToken> IssueStockApproval(StockApprovalRequest req, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.IssueStockApprovalAsync(ApiScope(c), req, ct);
        }

        /// <summary>
        /// This is also a bare request with no command id, handled the same way as
        /// IssueStockApproval.
        /// </summary>
        internal Task<StockPinStatus> SetStockPin(SetStockPin req, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SetStockPinAsync(ApiScope(c), req, ct);
        }

        internal Task<IReadOnlyList<PinUser>> PinUsers(HttpContext c, Commerce svc, CancellationToken ct) {
            // The PIN user list is marked no-store so it is not kept in the browser cache or by
            // any proxy.
            c.Response.Headers.CacheControl = "no-store";
            return svc.PinUsersAsync(ApiScope(c), ct);
        }

        internal Task<PinUser> ApproveDiscountPin(PinRequest req, HttpContext c, Commerce svc, CancellationToken ct) {
            // The null-conditional read means a missing or null body reaches
            // ApproveDiscountPinAsync as a null pin instead of throwing here.
            return svc.ApproveDiscountPinAsync(ApiScope(c), req?.Pin, ct);
        }

        internal Task<StockSettingsView> StockSettings(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.StockSettingsAsync(ApiScope(c), ct);
        }

        internal Task<StockSettings> ChangeStockSettings(Command<ChangeStockSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ChangeStockSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// The optional day window is forwarded untouched. Any default or range check on days is
        /// applied inside ReorderOverviewAsync.
        /// </summary>
        internal Task<ReorderOverview> ReorderOverview(int? days, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.ReorderOverviewAsync(ApiScope(c), days, ct);
        }

        internal Task<ReorderRulesResult> SetReorderRules(Command<SetReorderRules> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.SetReorderRulesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        /// <summary>
        /// This creates orders from the request contents. The command id is passed along with the
        /// request, as in the other command handlers.
        /// </summary>
        internal Task<ReorderOrdersResult> CreateReorderOrders(Command<CreateReorderOrders> cmd, HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.CreateReorderOrdersAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        }

        internal Task<LotsOverview> LotsOverview(HttpContext c, Commerce svc, CancellationToken ct) {
            return svc.LotsOverviewAsync(ApiScope(c), ct);
        }
    }
}
