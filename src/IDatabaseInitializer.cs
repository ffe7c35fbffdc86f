/*
 * Contract for work run against a data source during host startup.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvidor.Data;

public interface IDatabaseInitializer
{
    Task InitializeAsync(DbDataSource dataSource, CancellationToken cancellationToken);
}
