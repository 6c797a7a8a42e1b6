/*
 * Creates the payroll and HR storage tables for employees, contracts and absences, all keyed by
 * tenant, site and id. InstallAsync runs the whole script inside one transaction while holding an
 * advisory lock.
 */
using System.Text.Json;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Couche L0 paie/RH.</summary>
public static class HrSchema
{
  /// <summary>
  /// Every statement uses IF NOT EXISTS, so running the script again is harmless. Employee codes
  /// are unique per site. Contracts and absences must point at an employee of the same tenant and
  /// site, and an absence may not end before it starts.
  /// </summary>
  public const string Sql = @"CREATE TABLE IF NOT EXISTS evsaria_l0.hr_employees(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,code text NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,code));
CREATE TABLE IF NOT EXISTS evsaria_l0.hr_contracts(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,employee_id uuid NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,site_id,employee_id) REFERENCES evsaria_l0.hr_employees(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS hr_contract_employee ON evsaria_l0.hr_contracts(tenant_id,site_id,employee_id);
CREATE TABLE IF NOT EXISTS evsaria_l0.hr_absences(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,employee_id uuid NOT NULL,start_date date NOT NULL,end_date date NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),CHECK(end_date>=start_date),
 FOREIGN KEY(tenant_id,site_id,employee_id) REFERENCES evsaria_l0.hr_employees(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS hr_absence_employee ON evsaria_l0.hr_absences(tenant_id,site_id,employee_id,start_date);";

  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {
    await using var q=await source.OpenConnectionAsync(ct);await using var tx=await q.BeginTransactionAsync(ct);
    // This transaction-level advisory lock makes concurrent installers run the script one at a
    // time. PostgreSQL releases it at commit or rollback.
    await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)",q,tx))await gate.ExecuteNonQueryAsync(ct);
    await using(var c=new NpgsqlCommand(Sql,q,tx))await c.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
  }
}
