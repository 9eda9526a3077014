namespace Dallavel.Application;

/// <summary>
/// 一次加载的结果：文件夹名与其下的录音，生成代次随快照一起返回，
/// 使 UI 线程落地时与当前代次比对而丢弃过期的快照。
/// </summary>
/// <param name="Folders">文件夹名列表。</param>
/// <param name="Items">录音。</param>
/// <param name="Generation">生成代次，UI 线程用于拒收过期快照。</param>
public sealed record LibrarySnapshot(IReadOnlyList<string> Folders,
                                     IReadOnlyList<LibraryItem> Items,
                                     int Generation);
