/*
 * The scheduler's ExchangeServiceModel, unchanged, so GetExchangeService accepts it as its
 * parameter.
 */
namespace Migrator3.Models
{
    public class ExchangeServiceModel : Migrattion_Scheduler.Models.ExchangeServiceModel
    {

    }
}
