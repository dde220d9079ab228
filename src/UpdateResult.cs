/// <summary>更新の確認の答え。</summary>
class UpdateResult
{
    /// <summary>
    /// None means nothing newer, Available fills Info, Failed fills Error.
    /// </summary>
    public enum Kind { None, Available, Failed }
    public Kind State = Kind.None;
    public UpdateInfo Info;
    public string Error = "";
}
