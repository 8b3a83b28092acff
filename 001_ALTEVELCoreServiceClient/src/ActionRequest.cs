using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client
{
    /// <summary>
    /// サービスへの要求の基底クラス。クライアントは Request/RequestAsync で JsonString をパイプに送り、
    /// サービスは ActionFactory で復元した要求の Exec を実行する。
    /// </summary>
    public abstract class ActionRequest
    {
        public abstract ActionType Action { get; }

        public abstract ValueTask<ActionResult> Exec();

        public virtual ActionResult? Request()
        {
            var retstr = ProcessManagerClient.Send(JsonString, 3000);
            return JsonSerializer.Deserialize<ActionResult>(retstr);
        }

        public virtual Task<TResult> RequestAsync<TResult>()
        {
            return ProcessManagerClient.SendAsync<TResult>(JsonString, 3000);
        }

        /// <summary>
        /// 実行時の型で、既定のオプションのまま直列化する ("Action" は数値)。
        /// </summary>
        [JsonIgnore]
        public string JsonString => JsonSerializer.Serialize<object>(this);
    }
}
