using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the pieces of helper "hr" call; PgUnit.Gaps.HR.cs implements them.
public partial interface IUnitOfWork
{
    /// <summary>The contract that bears this number, if any (Commerce.HrEmployeeRecords ChangeContractAsync).</summary>
    Task<EmploymentContract?> ContractNumberAsync(string number, CancellationToken ct);
    /// <summary>The next contract number of the year, drawn from a yearly counter (Commerce.HrEmployeeRecords ChangeContractAsync).</summary>
    Task<string> NextContractNumberAsync(int year, CancellationToken ct);
}
