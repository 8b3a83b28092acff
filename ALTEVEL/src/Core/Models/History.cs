/*
 * One connection history row, filled by HistoryService.Write with the local time, key sequence and
 * description, event name and message, and stored in LiteDB.
 */
namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// 接続履歴 1 件
    /// </summary>
    public class History
    {
        public int Id { get; set; }
        public DateTime CreatedDate { get; set; }
        public string RasSeq { get; set; } = string.Empty;
        public string RasDesc { get; set; } = string.Empty;
        public string Event { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
