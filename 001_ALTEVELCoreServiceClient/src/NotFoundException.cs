namespace ALTEVEL.Core.Service.Client
{
    /// <summary>
    /// 探した値がない。GetOwnerRequest が InvalidOperationException と別に捕まえるので、その派生にしない。
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
