/*
 * A StatusModel plus the moved message's MIME size in MB.
 */
namespace Migrator3.Models
{
    public class MoveEmailResult : StatusModel
    {
        public double TransferredEmailSize { get; set; }
    }
}
