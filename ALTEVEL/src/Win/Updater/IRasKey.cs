using ALTEVEL.Core.Models.Entity;
using LiteDB;
using NLog;
using Reactive.Bindings;
using System.Collections.Generic;
using System.IO;
using Tunnel;

namespace ALTEVEL.Win.Updater;


#pragma warning disable CA1416 // WindowsServices サポート:

/// <summary>
/// RAS 契約のデータ
/// </summary>
public interface IRasKey
{
    /// <summary>
    /// The contract data for one RAS contract, covering its NOC settings, secrets, key files and
    /// connection options.
    /// </summary>
    RasSequence RasSeq { get; }

    string RasDesc { get; }
    RasKeyCore KeyCore { get; }
    string NocName { get; }

    string ClientNocVerPass { get; }
    string ClientNocVerPath { get; }
    string ClientNocVerUser { get; }

    /// <summary>
    /// Picks the primary or the secondary NOC list address. It can return null.
    /// </summary>
    NocListUri? GetNoclist(bool secondary);
    IReadOnlyList<NocListUri> NocListUris { get; }

    /// <summary>
    /// システム NOC の 接続 IP（DNSの名前解決あり）
    /// </summary>
    string CurrentSystemNoc
    { get; }   // 何故か internal に出来ない

    NocSetting Noc { get; }
    SystemNocSetting SystemNoc { get; }
    SecretParams SecretParams { get; }

    byte[]? Pkcs12 { get; set; } 

    string? Thumbprint_servercert { get; }

    /// <summary>
    /// Aoc ドメインの設定
    /// </summary>
    AocDomainSetting? AocDomainSetting { get; set; }

    /// <summary>
    /// Aoc 契約情報
    /// </summary>
    bool IsAocDomainHost { get; }

    /// <summary>
    /// 接続リトライするか
    /// </summary>
    public bool AutoRetry { get; set; }

    /// <summary>
    /// 自動切断設定
    /// </summary>
    public ConnectOption ConnectOption { get; }
    /// <summary>
    /// Returns a text dump of the contract.
    /// </summary>
    public string Dump();
    
    /// <summary>
    /// VPN 接続の成功した日付(NOC ファイル dl を skip する場合はそもそも接続しない.)
    /// </summary>
    IReactiveProperty<string> PrevConnDate { get; }

    /// <summary>
    /// The folder that holds this contract's files.
    /// </summary>
    DirectoryInfo Directory { get; set; }

    Keypair? Keypair { get; set; }

    LboSetting? LboSetting { get; set; }

    /// <summary>
    /// レジストリの設定を EncryptedFileProvder に登録
    /// </summary>
    bool RegisterFiles();

    /// <summary>
    /// 再読み込み
    /// </summary>
    void Reload();

    /// <summary>
    /// 削除
    /// </summary>
    /// <returns>削除したか</returns>
    bool Remove();

    /// <summary>
    /// siebel 契約は保存できない
    /// </summary>
    void SaveKeySetting();

    /// <summary>
    /// siebel 契約は保存できない
    /// </summary>
    void SaveNocSettings();

    /// <summary>
    /// LBO 設定を保存
    /// </summary>
    void SaveLboSetting();
}


#pragma warning restore CA1416 // WindowsServices サポート:
