/*
 * Reads and writes HR employees, employment contracts and absences for the current tenant and
 * site. Each is stored as a JSON payload beside a few key columns. HrReadyAsync checks once that
 * all three tables exist and caches the answer. The readers pass their queries to Many and One,
 * which turn payloads into objects, and the save methods upsert by (tenant, site, id) through
 * Exec. The @t and @s parameters used in every query are not passed from these methods.
 */
using Npgsql;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// Schéma L0 pour les RH : salariés, contrats et absences.
sealed partial class PgUnit
{
    /// <summary>
    /// The first call asks the database whether all three tables exist and stores the result in
    /// _hr. A false result is stored too, so later calls on the same instance return the cached
    /// value without querying again.
    /// </summary>
    public async Task<bool> HrReadyAsync(CancellationToken ct)
    {
        if (_hr is { } cached) return cached;
        await using var cmd = Cmd("""
            SELECT to_regclass('evsaria_l0.hr_employees') IS NOT NULL
            AND to_regclass('evsaria_l0.hr_contracts') IS NOT NULL
            AND to_regclass('evsaria_l0.hr_absences') IS NOT NULL
            """);
        return (bool)(_hr = (bool)(await cmd.ExecuteScalarAsync(ct))!)!;
    }

    /// <summary>
    /// Employees come back ordered by the code column, not by anything in the payload.
    /// </summary>
    public Task<IReadOnlyList<Employee>> EmployeesAsync(CancellationToken ct)
        => Many<Employee>("SELECT payload::text FROM evsaria_l0.hr_employees WHERE tenant_id=@t AND site_id=@s ORDER BY code", ct);

    public Task<Employee?> EmployeeAsync(Guid id, CancellationToken ct)
        => One<Employee>("SELECT payload::text FROM evsaria_l0.hr_employees WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, [("id", id)]);

    /// <summary>
    /// An upsert by id updates the payload and the code column, so the code column follows
    /// value.Code.
    /// </summary>
    public async Task SaveEmployeeAsync(Employee value, CancellationToken ct)
    {
        try
        {
            await Exec("""
                INSERT INTO evsaria_l0.hr_employees(tenant_id,site_id,id,code,payload) VALUES(@t,@s,@id,@code,CAST(@json AS jsonb))
                ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET code=excluded.code,payload=excluded.payload
                """, ct, ("id", value.Id), ("code", value.Code), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // ON CONFLICT absorbs a clash on the id, so a unique violation (SQLSTATE 23505) that
            // reaches here comes from another unique rule on the table. It is reported as a
            // duplicate employee code with status 409 instead of surfacing as a database error.
            throw new RuleException("DUPLICATE_EMPLOYEE_CODE", "Ce matricule est déjà utilisé. / رقم التسجيل هذا مستعمل من قبل.", 409);
        }
    }

    /// <summary>
    /// With an employee id, only that employee's contracts are read; without one, every contract of
    /// the site is read. Both sort by the text of the payload's startDate, newest first, with id
    /// breaking ties.
    /// </summary>
    public Task<IReadOnlyList<EmploymentContract>> ContractsAsync(Guid? employeeId, CancellationToken ct)
        => employeeId is { } e ? Many<EmploymentContract>(
            "SELECT payload::text FROM evsaria_l0.hr_contracts WHERE tenant_id=@t AND site_id=@s AND employee_id=@e ORDER BY payload->>'startDate' DESC,id",
            ct, [("e", e)])
            : Many<EmploymentContract>("SELECT payload::text FROM evsaria_l0.hr_contracts WHERE tenant_id=@t AND site_id=@s ORDER BY payload->>'startDate' DESC,id", ct);

    public Task<EmploymentContract?> ContractAsync(Guid id, CancellationToken ct)
        => One<EmploymentContract>("SELECT payload::text FROM evsaria_l0.hr_contracts WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, [("id", id)]);

    /// <summary>
    /// employee_id is written only on the first insert. On conflict only the payload is replaced,
    /// so the column keeps the first employee even if value.EmployeeId later differs.
    /// </summary>
    public async Task SaveContractAsync(EmploymentContract value, CancellationToken ct)
        => await Exec("""
            INSERT INTO evsaria_l0.hr_contracts(tenant_id,site_id,id,employee_id,payload) VALUES(@t,@s,@id,@e,CAST(@json AS jsonb))
            ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=excluded.payload
            """, ct, ("id", value.Id), ("e", value.EmployeeId), ("json", JsonSerializer.Serialize(value, Wire.Json)));

    /// <summary>
    /// Unlike contracts, absences are sorted by the start_date column rather than by the payload.
    /// </summary>
    public Task<IReadOnlyList<Absence>> AbsencesAsync(Guid? employeeId, CancellationToken ct)
        => employeeId is { } e ? Many<Absence>(
            "SELECT payload::text FROM evsaria_l0.hr_absences WHERE tenant_id=@t AND site_id=@s AND employee_id=@e ORDER BY start_date DESC,id",
            ct, [("e", e)])
            : Many<Absence>("SELECT payload::text FROM evsaria_l0.hr_absences WHERE tenant_id=@t AND site_id=@s ORDER BY start_date DESC,id", ct);

    public Task<Absence?> AbsenceAsync(Guid id, CancellationToken ct)
        => One<Absence>("SELECT payload::text FROM evsaria_l0.hr_absences WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, [("id", id)]);

    /// <summary>
    /// On conflict only the payload changes. employee_id, start_date and end_date keep their first
    /// inserted values, and AbsencesAsync orders by that stored start_date.
    /// </summary>
    public async Task SaveAbsenceAsync(Absence value, CancellationToken ct)
        => await Exec("""
            INSERT INTO evsaria_l0.hr_absences(tenant_id,site_id,id,employee_id,start_date,end_date,payload) VALUES(@t,@s,@id,@e,@a,@b,CAST(@json AS jsonb))
            ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=excluded.payload
            """, ct, ("id", value.Id), ("e", value.EmployeeId), ("a", value.StartDate), ("b", value.EndDate), ("json", JsonSerializer.Serialize(value, Wire.Json)));
}
