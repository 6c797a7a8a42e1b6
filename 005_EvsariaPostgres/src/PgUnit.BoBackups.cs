/*
 * Checks whether the sale_costs and backup_runs tables exist, and reads and writes backup run
 * records for the current tenant and site. Each backup run is stored with its id and time in
 * columns and the full object as jsonb.
 */
namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Text.Json;

internal sealed partial class PgUnit
{
  private async Task<bool> SaleCostsReadyAsync(CancellationToken ct)
  {
    // The first result is cached in _saleCosts for the life of this instance. A table created
    // afterwards is not seen by the same instance.
    if(_saleCosts is bool ready)return ready;
    await using var c=Cmd("SELECT to_regclass('evsaria_l0.sale_costs') IS NOT NULL");
    return(bool)(_saleCosts=(bool)(await c.ExecuteScalarAsync(ct))!)!;
  }

  public async Task<bool> BackupsReadyAsync(CancellationToken ct)
  {
    // Unlike SaleCostsReadyAsync, this check runs the catalogue query on every call.
    await using var c=Cmd("SELECT to_regclass('evsaria_l0.backup_runs') IS NOT NULL");
    return(bool)(await c.ExecuteScalarAsync(ct))!;
  }
  public Task<IReadOnlyList<BackupRun>> BackupRunsAsync(CancellationToken ct)=>
    Many<BackupRun>("SELECT payload::text FROM evsaria_l0.backup_runs WHERE tenant_id=@t AND site_id=@s ORDER BY at DESC,id LIMIT 200",ct);
  public async Task<bool> BackupRunExistsAsync(Guid id,CancellationToken ct)
  {
    await using var c=Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.backup_runs WHERE tenant_id=@t AND site_id=@s AND id=@id)",("id",id));
    return(bool)(await c.ExecuteScalarAsync(ct))!;
  }
  public async Task SaveBackupRunAsync(BackupRun run,CancellationToken ct)=>
    await Exec("INSERT INTO evsaria_l0.backup_runs(tenant_id,site_id,id,at,payload) VALUES(@t,@s,@id,@at,CAST(@json AS jsonb))",ct,("id",run.Id),("at",run.At),("json",JsonSerializer.Serialize(run,Wire.Json)));
}
