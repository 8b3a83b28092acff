namespace ALTEVEL.Core.Service.Client
{
    /// <summary>
    /// hosts ファイルに Hosts (ホスト名 → アドレス) の印付きブロックを書く。RemoveHostRequest が消す。
    /// </summary>
    public class AddHostRequest : ActionRequest
    {
        public override ActionType Action => ActionType.AddHost;

        public IDictionary<string, string> Hosts { get; }

        public AddHostRequest(IDictionary<string, string> hosts)
        {
            Hosts = hosts;
        }

        public override ValueTask<ActionResult> Exec()
        {
            return HostsController.Update(Hosts);
        }
    }
}
