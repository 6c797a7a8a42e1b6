using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Bon de valeur prépayé — strictement ADDITIF : le kind 'Voucher' entre
/// dans la contrainte de signe <e>liste autorisée</e> des règlements, aucune
/// colonne, aucune table. Un bon se pose sur une FACTURE (tresorerie, crédit signé au MOMENT du contrôle) et
/// s'employe sur une RECETTE (tresorerie, crédit négatif) — jamais une banque, jamais une dépense.</summary>
public static class VoucherSchema
{
    /// <summary>
    /// The block is idempotent: it does nothing when a check constraint mentioning Voucher already
    /// exists. Otherwise it drops every check constraint that mentions CreditRefund, taken to be
    /// the older sign rule, and then adds the widened one.
    /// </summary>
    public const string Sql = """
        DO $$
        DECLARE c record;
        BEGIN
          IF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c'
                        AND pg_get_constraintdef(oid) LIKE '%Voucher%') THEN
            FOR c IN SELECT conname FROM pg_constraint WHERE conrelid='evsaria_l0.payments'::regclass AND contype='c'
                     AND pg_get_constraintdef(oid) LIKE '%CreditRefund%' LOOP
              EXECUTE format('ALTER TABLE evsaria_l0.payments DROP CONSTRAINT %I',c.conname);
            END LOOP;
            -- Contrainte ajoutée NOT VALID puis validée à part (VALIDATE vérifie les lignes existantes sans bloquer les lectures).
            ALTER TABLE evsaria_l0.payments ADD CONSTRAINT payments_kind_check
              CHECK((kind IN ('Cash','Transfer','Cheque','Voucher') AND amount_minor>0) OR (kind IN ('Refund','CreditRefund','PaymentReversal') AND amount_minor<0) OR (kind='CreditTransfer' AND amount_minor<>0)) NOT VALID;
            ALTER TABLE evsaria_l0.payments VALIDATE CONSTRAINT payments_kind_check;
          END IF;
        END$$;
        """;

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Concurrent installers block here until the first one commits, so the second one sees the
        // Voucher constraint and skips the whole block.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062644)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        // Schéma installé AVANT le câblage dans MigrateAsync — installé idempotemment
        // ici sans toucher au reste (mêmes clauses que le script d'amorçage publié).
        await using var cmd = new NpgsqlCommand(Sql, connection, tx);
        // The drop, add and validate steps run inside this transaction, so a row that breaks the
        // new rule rolls back the entire change, including the drops.
        await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
