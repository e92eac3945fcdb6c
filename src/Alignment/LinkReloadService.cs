/*
 * Re-points Revit links in the active document to another local .rvt file or cloud model while
 * keeping each link type in place. CollectLinkRows turns each top-level link type into a
 * LinkReloadRow. ScanLocalTargets lists candidate files, and MatchRowsToTargets proposes one
 * target per row by exact name or by name without its revision suffix. ValidateReload checks a row
 * against the model, the other rows and other open documents, and ReloadLink calls LoadFrom and
 * then refreshes the row from the reloaded type. The rows are the shared state: matching,
 * validation and reload all read and write their Target, Match, Detail, IsSelected and
 * current-target fields. A per-document TSV cache and a recent-folder list in user settings keep
 * choices between sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// 链接重载管理器的业务逻辑。
    ///
    /// 数据流：收集当前文档的链接 → CollectLinkRows 转成行模型 → 用户选本机 .rvt 或
    /// 云端模型 → ReloadLink 做就地重载(仅改路径)。
    /// </summary>
    public static class LinkReloadService
    {
        /// <summary>账号模式手选浏览过的文件夹最近列表。字段 HubId|ProjectId|FolderId|Region|Breadcrumb</summary>
        public const string LinkReloadRecentAccKey = "linkReloadRecentAcc";
        /// <summary>本机模式上次选择的文件夹。</summary>
        public const string LastLocalSettingKey = "linkReloadLastLocal";
        /// <summary>最近列表保留的文件夹数。</summary>
        private const int MaxRecentFolders = 8;
        /// <summary>最近列表中字段之间的分隔符。</summary>
        private const char FieldSeparator = '|';
        /// <summary>最近列表中条目之间的分隔符。</summary>
        private const char EntrySeparator = ';';

        // ------------------------------------------------------------ 收集 --

        /// <summary>
        /// 收集文档里顶层 Revit 链接类型并转成对话框行模型。
        ///
        /// 嵌入式链接(IsNestedLink)不可就地重载，单独计数返回。
        /// </summary>
        public static List<LinkReloadRow> CollectLinkRows(Document document, out int nestedCount)
        {
            // The out parameter is set before the null check, so a null document yields an empty
            // list and a nested count of zero.
            nestedCount = 0;
            List<LinkReloadRow> rows = new List<LinkReloadRow>();
            if (document == null)
            {
                return rows;
            }

            // Instance counts come from a separate first pass keyed by the type's id value, so
            // each type row below can look up how many placed instances use it. A type with no
            // placed instance gets 0.
            Dictionary<long, int> instanceCounts = new Dictionary<long, int>();
            foreach (RevitLinkInstance instance in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                try
                {
                    long typeId = ElementSelection.ToIdValue(instance.GetTypeId());
                    // Increment-or-insert: the first instance of a type stores 1, and each later
                    // instance adds 1.
                    instanceCounts[typeId] = instanceCounts.TryGetValue(typeId, out int count) ? count + 1 : 1;
                }
                catch
                {
                    // 单个实例读取失败跳过，不中断整体收集。
                }
            }

            // Each RevitLinkType becomes at most one row. Nested types are only counted, and a
            // type that throws while being read is dropped without affecting the rest.
            foreach (RevitLinkType linkType in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                try
                {
                    if (linkType.IsNestedLink)
                    {
                        nestedCount++;
                        continue;
                    }

                    LinkReloadRow row = new LinkReloadRow
                    {
                        LinkTypeId = ElementSelection.ToIdValue(linkType.Id),
                        LinkName = linkType.Name ?? string.Empty,
                        InstanceCount = instanceCounts.TryGetValue(
                            ElementSelection.ToIdValue(linkType.Id), out int instances) ? instances : 0
                    };
                    FillCurrentTarget(row, linkType);
                    // Marks the status as unknown: -1 is not a named value. If GetLinkedFileStatus
                    // throws, WasLoaded stays false and StatusLabel falls to its default branch,
                    // which shows the number.
                    LinkedFileStatus status = unchecked((LinkedFileStatus)(-1));
                    try
                    {
                        status = linkType.GetLinkedFileStatus();
                    }
                    catch
                    {
                        // 个别链接取状态失败时保留未知态不影响列表显示。
                    }

                    // WasLoaded records the state before any reload. ReloadLink reads it to decide
                    // whether to unload the link again afterwards.
                    row.WasLoaded = status == LinkedFileStatus.Loaded;
                    row.StatusText = StatusLabel(status);
                    rows.Add(row);
                }
                catch
                {
                    // 单个链接收集失败跳过；不因个别损坏链接阻塞整个对话框。
                }
            }

            // Rows are sorted by link name ignoring case, so the dialog's order does not depend on
            // the collector's order.
            return rows.OrderBy(r => r.LinkName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>解析链接当前目标(云端时读取地区与项目/模型 GUID)。</summary>
        private static void FillCurrentTarget(LinkReloadRow row, RevitLinkType linkType)
        {
            // All current-target fields are reset first because ReloadLink calls this again on an
            // existing row. Without the reset, a row moving from cloud to local would keep its old
            // region and GUIDs.
            row.CurrentIsCloud = false;
            row.CurrentRegion = string.Empty;
            row.CurrentProjectGuid = Guid.Empty;
            row.CurrentModelGuid = Guid.Empty;
            row.CurrentPath = string.Empty;

            // ResolveModelPath can return null and still give a display path, such as an
            // in-session path from the resource reference. That text is then shown instead of the
            // unknown label.
            ModelPath path = ResolveModelPath(linkType, out string displayPath);
            if (path == null)
            {
                row.CurrentText = displayPath.Length > 0 ? displayPath : "当前目标未知";
                return;
            }

            if (path.CloudPath)
            {
                row.CurrentIsCloud = true;
                // Region and both GUIDs are read in separate try blocks, so one failing accessor
                // leaves the others filled. A GUID that fails stays Guid.Empty, and IsSameLink
                // later compares that value.
                try
                {
                    row.CurrentRegion = path.Region ?? string.Empty;
                }
                catch
                {
                }
                try
                {
                    row.CurrentProjectGuid = path.GetProjectGUID();
                }
                catch
                {
                }
                try
                {
                    row.CurrentModelGuid = path.GetModelGUID();
                }
                catch
                {
                }

                // Without a display path the model GUID is shown, so a cloud row still has
                // identifying text.
                row.CurrentText = "云端 " + (displayPath.Length > 0 ? displayPath : row.CurrentModelGuid.ToString());
                return;
            }

            // CurrentPath is filled only for local links. It is the value IsSameLink compares
            // against a local target's path.
            row.CurrentPath = displayPath;
            row.CurrentText = displayPath.Length > 0 ? displayPath : "当前目标未知";
        }

        /// <summary>链接状态的中文标签(驱动 StatusBadge)。</summary>
        private static string StatusLabel(LinkedFileStatus status)
        {
            // Maps the statuses the dialog names to labels; the Invalid label comes from the
            // string table.
            switch (status)
            {
                case LinkedFileStatus.Loaded:
                    return "已载入";
                case LinkedFileStatus.Unloaded:
                    return "未载入";
                case LinkedFileStatus.NotFound:
                    return "丢失";
                case LinkedFileStatus.Imported:
                    return "导入实例";
                case LinkedFileStatus.Invalid:
                    return StringTable.GetCachedString2147();
                default:
                    // 其余状态直接显示枚举名，供诊断。
                    return status.ToString();
            }
        }

        // ------------------------------------------------------- 候补扫描 --

        /// <summary>
        /// 扫描本机目录下的候补 .rvt；修订/备份文件由 BackupFilePattern 滤除。
        /// </summary>
        public static List<LinkReloadTarget> ScanLocalTargets(
            string folder, bool recursive)
        {
            // A blank or missing folder gives an empty list, never null.
            List<LinkReloadTarget> targets = new List<LinkReloadTarget>();
            if (string.IsNullOrWhiteSpace(folder) ||
                !Directory.Exists(folder))
            {
                return targets;
            }

            string[] files;
            try
            {
                // GetFiles runs once for the whole tree. If it throws, for example on an
                // unreadable subfolder during a recursive scan, the scan returns an empty list
                // rather than a partial one.
                files = Directory.GetFiles(
                    folder,
                    "*.rvt",
                    recursive
                        ? SearchOption.AllDirectories
                        : SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return targets;
            }

            foreach (string file in files)
            {
                // Two filters apply. BackupFilePattern drops names such as Model.0001.rvt or
                // Model.bak.rvt, and the separator check drops any path with a segment that starts
                // with ".bak".
                if (BackupFilePattern.IsMatch(file) ||
                    file.IndexOf(
                        System.IO.Path.DirectorySeparatorChar +
                            ".bak",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                // Location falls back to the scanned folder only when GetDirectoryName returns
                // null.
                targets.Add(
                    new LinkReloadTarget
                    {
                        Name = System.IO.Path.GetFileName(
                            file),
                        Location =
                            System.IO.Path.GetDirectoryName(file)
                            ?? folder,
                        IsCloud = false,
                        LocalPath = file
                    });
            }

            return targets;
        }

        // ------------------------------------------------------------ 匹配 --

        /// <summary>去掉链接名称结尾的 .rvt，得到文件名基础名。</summary>
        public static string StripRvtExtension(string name)
        {
            // Example: "  Tower.RVT " trims to "Tower.RVT", and the case-insensitive check cuts
            // the last four characters, giving "Tower". Null becomes an empty string.
            string result = (name ?? string.Empty).Trim();
            if (result.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(0, result.Length - 4);
            }

            return result.Trim();
        }

        /// <summary>
        /// 把末尾的版本号/修订标记剥掉，用于「同一项目不同版本」匹配
        /// (例如 `文档_rev3_backup` → `文档`)。
        /// </summary>
        public static string ExtractBaseName(string name)
        {
            // The first group is lazy, so the cut happens at the earliest separator followed by v
            // or rev and digits. "Tower_v2_rev5" gives "Tower", while "Tower" and "Plan.rev" (no
            // digits) do not match and come back unchanged.
            Match match = RevisionSuffixPattern.Match(name ?? string.Empty);
            // On a match, trailing spaces, dots, underscores and hyphens are trimmed from the kept
            // prefix.
            return !match.Success
                ? name ?? string.Empty
                : match.Groups[1].Value.TrimEnd(' ', '.', '_', '-');
        }

        /// <summary>
        /// 保守匹配：优先同名，其次去版本后缀同名。
        /// ① 用户已明确选择时不覆盖 ② 不自动挑最新的 ③ 只有唯一候补才自动推荐 ④ 歧义行保留
        /// 并提示多少候补。Returns: 匹配成功的行数。
        /// </summary>
        public static int MatchRowsToTargets(
            IEnumerable<LinkReloadRow> rows,
            IList<LinkReloadTarget> targets)
        {
            // Null inputs or an empty target list match nothing and leave every row untouched.
            if (
                rows == null ||
                targets == null ||
                targets.Count == 0)
            {
                return 0;
            }

            // Two lookups are built once, one by exact stripped name and one by base name. With
            // targets Tower.rvt, Tower_v2.rvt and Tower_v3.rvt, byName has three one-item groups,
            // while byBaseName has a single "Tower" group of three.
            Dictionary<string, List<LinkReloadTarget>> byName =
                GroupTargets(targets, t => StripRvtExtension(t.Name));
            Dictionary<string, List<LinkReloadTarget>> byBaseName =
                GroupTargets(targets, t => ExtractBaseName(StripRvtExtension(t.Name)));

            int matched = 0;
            foreach (LinkReloadRow row in rows)
            {
                // A row the user picked by hand keeps its target. Rows matched automatically on an
                // earlier call are matched again and may be overwritten.
                if (
                    row == null ||
                    (row.Match ==
                        LinkMatchKind.Picked &&
                    row.Target != null))
                {
                    continue;
                }

                string name = StripRvtExtension(row.LinkName);

                // Exact names are tried first. In the example above, a row named "Tower" finds
                // exactly one candidate and is matched as SameName.
                if (TryAssignUnique(
                        byName,
                        name,
                        row,
                        LinkMatchKind.SameName))
                {
                    matched++;
                    continue;
                }

                // When the exact-name group had several candidates, TryAssignUnique wrote the
                // count into Detail and left Target null. Skipping the base-name step keeps that
                // ambiguity message instead of trying a looser match.
                if (
                    row.Detail.Length > 0 &&
                    row.Target == null)
                {
                    continue;
                }

                // Falls back to the base name. A row named "Tower_v1" has no exact group, and its
                // base "Tower" finds three candidates. The row stays unmatched with Detail "3个候选 ·
                // Tower.rvt…".
                string baseName = ExtractBaseName(name);
                if (TryAssignUnique(
                    byBaseName,
                    baseName,
                    row,
                    LinkMatchKind.OtherRevision))
                {
                    matched++;
                }
            }

            // The count includes rows whose single candidate was already their current target,
            // even though those rows are left unselected.
            return matched;
        }

        /// <summary>把候补按键（链接名/减版本号名）分组；同一候补只收一次。</summary>
        private static Dictionary<string, List<LinkReloadTarget>> GroupTargets(
            IEnumerable<LinkReloadTarget> targets,
            Func<LinkReloadTarget, string> keySelector)
        {
            // Keys compare ignoring case, so "Tower" and "TOWER" share one group.
            Dictionary<string, List<LinkReloadTarget>> groups =
                new Dictionary<string, List<LinkReloadTarget>>(
                    StringComparer.OrdinalIgnoreCase);
            foreach (LinkReloadTarget target in targets)
            {
                string key = keySelector(target);
                // A target with a blank key joins no group and can never be matched automatically.
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (!groups.TryGetValue(
                        key,
                        out List<LinkReloadTarget> group))
                {
                    groups[key] =
                        group =
                        new List<LinkReloadTarget>();
                }

                // Entries are deduplicated by target Key within a group, so a target listed twice
                // still counts as one candidate. Order inside a group follows the input order.
                if (!group.Any(t => t.Key == target.Key))
                {
                    group.Add(target);
                }
            }

            return groups;
        }

        /// <summary>匹配并处理「唯一匹配/歧义」两种情况；候补唯一时同时把它写进 Target。</summary>
        private static bool TryAssignUnique(
            Dictionary<string, List<LinkReloadTarget>> groups,
            string key,
            LinkReloadRow row,
            LinkMatchKind kind)
        {
            // A blank key, or a key with no group, returns false and leaves the row untouched.
            if (
                string.IsNullOrWhiteSpace(key) ||
                !groups.TryGetValue(
                    key,
                    out List<LinkReloadTarget> candidates))
            {
                return false;
            }

            // For an ambiguous match the row keeps its existing Target and Match. Detail shows the
            // candidate count and the first candidate in input order.
            if (candidates.Count > 1)
            {
                row.Detail =
                    candidates.Count + "个候选 · " + candidates[0].Name + "…";
                return false;
            }

            LinkReloadTarget candidate = candidates[0];
            row.Target = candidate;
            row.Match = kind;
            row.Detail = string.Empty;
            // A single candidate that equals the current target is recorded but not selected, so a
            // batch run will not reload a link onto itself.
            row.IsSelected = !IsSameLink(row, candidate);
            if (!row.IsSelected)
            {
                row.Detail = "已是当前目标";
            }

            return true;
        }

        // ---------------------------------------------------- 单个链接重载 --

        /// <summary>
        /// 校验一条链接是否可以执行重载，但不改动模型。
        ///
        /// 逐项校验顺序：
        ///   (1) 链接类型还存在 / 文档只读 / 嵌套链接
        ///   (2) 已经指向所选目标 → 无需重载
        ///   (3) 目标就是当前文档
        ///   (4) 目标合法性(云端登录 / 本机文件存在与版本)
        ///   (5) 与其它行重复选择同一目标
        ///   (6) 其它已打开文档中重复加载
        ///   (7) 链接类型被他人借用
        /// </summary>
        public static ValidationResult ValidateReload(
            Document document,
            LinkReloadRow row,
            IList<LinkReloadRow> allRows)
        {
            // The first failing check decides the message. Failed means an error, and Blocked
            // means there is nothing to do. A null row and a missing target are checked even
            // before the document.
            if (row == null)
            {
                return ValidationResult.Failed("无效链接行");
            }

            LinkReloadTarget target = row.Target;
            // A row without a target is Blocked rather than Failed.
            if (target == null)
            {
                return ValidationResult.Blocked("无需重载");
            }

            if (document == null)
            {
                return ValidationResult.Failed("无活动文档");
            }

            if (document.IsReadOnly)
            {
                return ValidationResult.Failed("文档只读");
            }

            // The type is looked up again by id, so a link that was deleted or replaced after the
            // dialog filled is reported instead of being used.
            RevitLinkType linkType =
                document.GetElement(
                    ElementSelection.ToElementId(row.LinkTypeId))
                    as RevitLinkType;
            if (linkType == null)
            {
                return ValidationResult.Failed(
                    "链接类型已变化或已被删除");
            }

            if (linkType.IsNestedLink)
            {
                return ValidationResult.Failed(
                    "嵌套链接不能就地重载");
            }

            // This compares against the row's cached current target, which CollectLinkRows or an
            // earlier ReloadLink filled in.
            if (IsSameLink(row, target))
            {
                return ValidationResult.Blocked("已是当前目标");
            }

            // Linking to the model that is itself the host document is refused.
            if (DocumentIsTarget(document, target))
            {
                return ValidationResult.Failed(
                    "当前文档已加载该文件/模型");
            }

            // A cloud target needs a host that is itself a cloud model and a signed-in session.
            if (target.IsCloud)
            {
                if (!document.IsModelInCloud)
                {
                    return ValidationResult.Failed(
                        "无法为云端链接指定非云端项目");
                }

                if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                {
                    // 选定云端目标却未登录时直接报原因，
                    // 比 LoadFrom 报不明失败更清楚。
                    return ValidationResult.Failed(
                        "未登录 Autodesk 账号,无法加载云端链接");
                }
            }
            else
            {
                // A local target must exist now and must not be saved by a later Revit version.
                // IsNewerFormat returns false when the header can't be read, so such a file passes
                // this check.
                if (!File.Exists(target.LocalPath))
                {
                    return ValidationResult.Failed(
                        "候选文件不存在: " +
                            target.LocalPath);
                }

                if (IsNewerFormat(
                    target.LocalPath,
                    out string format))
                {
                    return ValidationResult.Failed(
                        "文件较新: 该 Revit 版本无法重载" +
                        (format.Length > 0
                         ? "(" + format +
                            ")" : string.Empty) +
                        "。请到「Revit文件整合」升级后再重载");
                }
            }

            // Cross-row checks run only when allRows is given. A conflict is either another
            // selected row aiming at the same target Key, or an unselected row whose current link
            // already is the target.
            if (allRows != null)
            {
                foreach (LinkReloadRow other in allRows)
                {
                    if (
                        other == null ||
                        other == row)
                    {
                        continue;
                    }

                    // This flag chooses the comparison: a selected row will move to its new
                    // target, while an unselected row stays at its current one.
                    bool otherSelected =
                        other.IsSelected &&
                        other.Target != null;
                    if (
                        otherSelected &&
                        other.Target.Key ==
                            target.Key)
                    {
                        return ValidationResult.Failed(
                            "已有另一链接目标相同: " +
                                other.LinkName +
                                StringTable.GetCachedString2164());
                    }

                    if (!otherSelected &&
                        IsCurrentTarget(other, target))
                    {
                        return ValidationResult.Failed(
                            "另一链接已指向目标: " +
                                other.LinkName +
                                StringTable.StringAt693());
                    }
                }
            }

            // Every other open project is checked; the host, linked documents and family documents
            // are skipped. A document that throws during these checks is ignored.
            foreach (
                Document openDocument in document.Application
                           .Documents)
            {
                try
                {
                    if (
                        openDocument == null ||
                        openDocument.Equals(document) ||
                        openDocument.IsLinked ||
                        openDocument.IsFamilyDocument)
                    {
                        continue;
                    }

                    // Refused when the target model is itself open as a separate project document.
                    if (DocumentIsTarget(openDocument, target))
                    {
                        return ValidationResult.Failed(
                            target.Name +
                            " 在已打开文档中重复加载,重载后会冲突");
                    }

                    // Also refused when another open project already has the target loaded as a
                    // link. Its unloaded or not-found link types do not count.
                    foreach (
                        RevitLinkType openLink in new FilteredElementCollector(
                                            openDocument
                                        )
                                    .OfClass(
                                        typeof(
                                            RevitLinkType
                                        )
                                    )
                                    .Cast<
                                            RevitLinkType
                                        >()
                    )
                    {
                        if (
                            openLink.GetLinkedFileStatus() !=
                                LinkedFileStatus.Loaded ||
                            !LinkTypePointsTo(openLink, target))
                        {
                            continue;
                        }

                        return ValidationResult.Failed(
                            target.Name +
                            " 已在 " + openDocument.Title+
                            " 中重复加载,重载后会冲突(如 " +
                            openDocument.Title +
                            " 稍后也点重载则保留这边的)");
                    }
                }
                catch
                {
                    // 跳过损坏或不支持的打开文档。
                }
            }

            // In a workshared host, a link type owned by another user is refused with that user's
            // name. Any failure reading the checkout status lets validation pass.
            if (document.IsWorkshared)
            {
                try
                {
                    if (
                        WorksharingUtils
                                .GetCheckoutStatus(
                                    document,
                                    linkType.Id,
                                    out string owner
                                )
                            ==
                        CheckoutStatus.OwnedByOtherUser
                    )
                    {
                        return ValidationResult.Failed(
                            "链接类型已被 " + owner +
                            " 借用，请先归还");
                    }
                }
                catch
                {
                }
            }

            // Ok carries an empty message.
            return ValidationResult.Ok();
        }

        /// <summary>执行重载并填写 Result/Detail。</summary>
        public static bool ReloadLink(
            Document document,
            LinkReloadRow row,
            bool restoreUnloaded)
        {
            // 现场重新获取链接类型，不使用缓存的对象。
            ElementId linkTypeId = ElementSelection.ToElementId(row.LinkTypeId);
            // A type missing at this point is reported on the row and returns false. ReloadLink
            // does not itself run ValidateReload.
            RevitLinkType linkType =
                document.GetElement(linkTypeId) as RevitLinkType;
            if (linkType == null)
            {
                row.Result = "失败";
                row.Detail =
                    "链接类型已不存在(可能已被删除)";
                return false;
            }

            // CloudPath / LocalPath → ModelPath
            ModelPath modelPath =
                ToModelPath(row.Target);

            // LoadFrom re-points the existing type, so its id stays the same; null is passed as
            // the second argument. Exceptions from ToModelPath (null Target) or LoadFrom are not
            // caught here and reach the caller.
            LinkLoadResult loadResult =
                linkType.LoadFrom(
                    modelPath,
                    null);
            // The enum name is what DescribeLoadResult matches. A null result becomes an empty
            // name, which is described as unknown.
            string resultName =
                loadResult == null
                ? string.Empty
                : loadResult.LoadResult.ToString();
            if (
                loadResult == null ||
                loadResult.LoadResult !=
                    LinkLoadResultType.LinkLoaded
            )
            {
                row.Result = "失败";
                row.Detail = DescribeLoadResult(resultName);
                return false;
            }

            // 重新验证：LoadFrom 后类型 Id 不变、实际指向变了
            linkType = document.GetElement(linkTypeId) as RevitLinkType;
            // Even a LinkLoaded result counts only if resolving the type's path again shows the
            // expected target.
            if (linkType == null ||
                !LinkTypePointsTo(linkType, row.Target))
            {
                row.Result = "失败";
                row.Detail = "重载未生效";
                return false;
            }

            // Refreshing the row makes IsSameLink treat it as already at its target, so validating
            // it again returns Blocked.
            FillCurrentTarget(row, linkType);
            row.StatusText = "已载入";
            row.Result = "已重载";
            // An OtherRevision match succeeds with a reminder to review, because the file name
            // differed in its revision suffix.
            row.Detail =
                row.Match ==
                LinkMatchKind.OtherRevision
                ? "不同版本号,请复查"
                : string.Empty;

            // 本来是未载入，顺手 Unload 回去。
            if (restoreUnloaded && !row.WasLoaded)
            {
                // The unload runs only when the caller asks and the link was unloaded before. A
                // failing Unload does not turn the reload into a failure: the method still returns
                // true, StatusText stays loaded, and Detail gets the summarized error.
                try
                {
                    linkType.Unload(null);
                    row.StatusText = "未载入";
                    row.Detail =
                        (row.Detail + " · 保持卸载")
                        .Trim();
                }
                catch (Exception unloadError)
                {
                    row.Detail =
                        (row.Detail +
                        " · 卸载失败: " + ErrorMessages.SummarizeException(unloadError))
                        .Trim();
                }
            }

            return true;
        }

        /// <summary>LoadFrom 返回值中文说明。</summary>
        private static string DescribeLoadResult(string resultName)
        {
            // Only an empty name maps to unknown. Other names are matched against string-table
            // entries, and an unrecognized name falls to the last line, which appends the raw name
            // to a prefix.
            if (resultName != null && resultName.Length == 0)
            {
                return "未知";
            }

            if (resultName == StringTable.GetCachedString2180())
            {
                return StringTable.GetCachedString2189();
            }

            // These two result names share one description.
            if (resultName == StringTable.GetCachedString2181() ||
                resultName == StringTable.GetCachedString2186())
            {
                return StringTable.GetCachedString2193();
            }

            if (resultName == StringTable.GetCachedString2182())
            {
                return StringTable.GetCachedString2190();
            }

            if (resultName == StringTable.GetCachedString2183())
            {
                return "当前文档已加载该文件/模型";
            }

            if (resultName == StringTable.GetCachedString2184())
            {
                return StringTable.GetCachedString2191();
            }

            if (resultName == StringTable.GetCachedString2185())
            {
                return StringTable.GetCachedString2192();
            }

            if (resultName == StringTable.GetCachedString2187())
            {
                return StringTable.GetCachedString2194();
            }

            if (resultName == StringTable.GetCachedString2188())
            {
                return StringTable.GetCachedString2195();
            }

            return StringTable.GetCachedString2197() + resultName;
        }

        // -------------------------------------------------------- 路径转换 --

        /// <summary>CloudPath / LocalPath → 重载用的 ModelPath。</summary>
        public static ModelPath ToModelPath(
            LinkReloadTarget target)
        {
            // Throws rather than returning null, so ReloadLink never passes a null path to
            // LoadFrom.
            if (target == null)
            {
                throw new InvalidOperationException(
                    "未选择链接目标");
            }

            if (target.IsCloud)
            {
                // A blank region defaults to CloudRegionUS; any other region string is passed as
                // given.
                return
                    ModelPathUtils
                        .ConvertCloudGUIDsToCloudPath(
                            string.IsNullOrWhiteSpace(
                                target.Region)
                            ? ModelPathUtils.CloudRegionUS
                            : target.Region,
                            target.ProjectGuid,
                            target.ModelGuid
                        );
            }

            return
                ModelPathUtils
                    .ConvertUserVisiblePathToModelPath(
                        target.LocalPath
                    );
        }

        /// <summary>此行当前目标是否已经就是 <paramref name="target"/>。</summary>
        public static bool IsSameLink(
            LinkReloadRow row,
            LinkReloadTarget target)
        {
            // Missing data never counts as the same link, so a reload is not treated as redundant
            // on that basis.
            if (row == null || target == null)
            {
                return false;
            }

            // A cloud target never equals a local current link, and a local target never equals a
            // cloud one.
            if (target.IsCloud !=
                row.CurrentIsCloud)
            {
                return false;
            }

            if (target.IsCloud)
            {
                // Cloud identity is the project GUID plus the model GUID; the region is not
                // compared.
                return target.ProjectGuid ==
                        row.CurrentProjectGuid &&
                    target.ModelGuid ==
                        row.CurrentModelGuid;
            }

            return SamePath(
                target.LocalPath,
                row.CurrentPath
            );
        }

        /// <summary>
        /// Applies the same test as IsSameLink; ValidateReload uses it for rows that are not
        /// selected.
        /// </summary>
        private static bool IsCurrentTarget(
            LinkReloadRow row,
            LinkReloadTarget target)
        {
            return IsSameLink(row, target);
        }

        /// <summary>从链接类型里尽可能拿到当前 ModelPath。</summary>
        public static ModelPath ResolveModelPath(
            RevitLinkType linkType,
            out string displayPath)
        {
            // Three sources are tried in order, and the first that yields a path wins. displayPath
            // may be set by one source even when a later source supplies the path, or when none
            // does.
            displayPath = string.Empty;
            if (linkType == null)
            {
                return null;
            }

            try
            {
                // First source: the external file reference's absolute path. If that path is null,
                // control moves on to the resource reference. A display-text failure leaves
                // displayPath empty but still returns the path.
                if (linkType.IsExternalFileReference())
                {
                    ExternalFileReference fileReference =
                        linkType
                            .GetExternalFileReference();
                    ModelPath path =
                        fileReference == null
                        ? null
                        : fileReference.GetAbsolutePath();
                    if (path != null)
                    {
                        try
                        {
                            displayPath =
                                ModelPathUtils
                                    .ConvertModelPathToUserVisiblePath(
                                        path
                                    ) ??
                                string.Empty;
                        }
                        catch
                        {
                        }

                        return path;
                    }
                }
            }
            catch
            {
                // 不支持 ExternalFileReference 时，降级用外部资源引用。
            }

            try
            {
                // Second source: the Revit-link resource reference. InSessionPath becomes the
                // display text, and a ModelPath comes back only when the reference information
                // contains both cloud GUIDs.
                ExternalResourceReference resourceReference =
                    linkType
                        .GetExternalResourceReference(
                            ExternalResourceTypes
                                .BuiltInExternalResourceTypes
                                .RevitLink
                        );
                if (resourceReference != null)
                {
                    try
                    {
                        displayPath =
                            resourceReference.InSessionPath ??
                            string.Empty;
                    }
                    catch
                    {
                    }

                    ModelPath path = CloudPathFromReference(resourceReference);
                    if (path != null)
                    {
                        return path;
                    }
                }
            }
            catch
            {
                // 再退到链接实例所载文档的云路径。
            }

            try
            {
                // Third source: loaded instances of this type whose linked document is a cloud
                // model. The first such instance supplies the path; instances without a loaded
                // link document are passed over.
                foreach (
                    RevitLinkInstance instance in new FilteredElementCollector(
                                          linkType.Document
                                      )
                                  .OfClass(
                                      typeof(
                                          RevitLinkInstance
                                      )
                                  )
                                  .Cast<
                                      RevitLinkInstance
                                  >()
                )
                {
                    if (instance.GetTypeId() !=
                        linkType.Id)
                    {
                        continue;
                    }

                    Document linkedDocument =
                        instance.GetLinkDocument();
                    if (
                        linkedDocument != null &&
                        linkedDocument.IsModelInCloud
                    )
                    {
                        ModelPath cloudPath =
                            linkedDocument.GetCloudModelPath();
                        if (cloudPath != null)
                        {
                            return cloudPath;
                        }
                    }
                }
            }
            catch
            {
            }

            // Null means no path was found, though displayPath may still hold text that
            // FillCurrentTarget will show.
            return null;
        }

        /// <summary>
        /// Builds a cloud ModelPath from the reference's information dictionary. It returns null
        /// when the dictionary can't be read, is empty, lacks either GUID, or conversion throws.
        /// </summary>
        private static ModelPath CloudPathFromReference(
            ExternalResourceReference reference)
        {
            IDictionary<string, string> information;
            try
            {
                information = reference.GetReferenceInformation();
            }
            catch
            {
                return null;
            }

            if (information == null || information.Count == 0)
            {
                return null;
            }

            Guid projectGuid = ReadGuid(
                information,
                "BIM360ProjectId"
            );
            Guid modelGuid = ReadGuid(information, "BIM360ModelId");
            string region;
            // The region uses the dictionary's own lookup and is trimmed; a blank region becomes
            // CloudRegionUS below.
            region =
                information.TryGetValue(
                    "BIM360Region",
                    out string regionValue
                )
                ? (regionValue ?? string.Empty).Trim()
                : string.Empty;

            // Both GUIDs are required; Guid.Empty marks a value that is absent or does not parse.
            if (projectGuid == Guid.Empty ||
                modelGuid == Guid.Empty)
            {
                return null;
            }

            try
            {
                return
                    ModelPathUtils
                        .ConvertCloudGUIDsToCloudPath(
                            string.IsNullOrWhiteSpace(
                                region
                            )
                            ? ModelPathUtils
                                .CloudRegionUS
                            : region,
                            projectGuid,
                            modelGuid
                        );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every entry so the key match ignores case whatever comparer the dictionary uses.
        /// It returns the first matching entry whose trimmed value parses, otherwise Guid.Empty.
        /// </summary>
        private static Guid ReadGuid(
            IDictionary<string, string> information,
            string key)
        {
            foreach (
                KeyValuePair<string, string> entry in information
            )
            {
                if (!string.Equals(
                        entry.Key,
                        key,
                        StringComparison.OrdinalIgnoreCase
                    ))
                {
                    continue;
                }

                if (Guid.TryParse(
                        (entry.Value ??
                        string.Empty).Trim(),
                        out Guid value
                    ))
                {
                    return value;
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Checks the link type's live path, not a row's cached fields. Any exception, including
        /// one from a null target, gives false.
        /// </summary>
        private static bool LinkTypePointsTo(
            RevitLinkType linkType,
            LinkReloadTarget target)
        {
            try
            {
                ModelPath path = ResolveModelPath(linkType, out string displayPath);
                if (path == null)
                {
                    return false;
                }

                if (target.IsCloud)
                {
                    return path.CloudPath &&
                        path.GetProjectGUID() ==
                            target.ProjectGuid &&
                        path.GetModelGUID() ==
                            target.ModelGuid;
                }

                // Local targets are compared through the user-visible form of the path, so a cloud
                // path never matches a local target.
                return !path.CloudPath &&
                    SamePath(
                        ModelPathUtils
                            .ConvertModelPathToUserVisiblePath(
                                path
                            ),
                        target.LocalPath
                    );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a document is itself the target model: cloud by both GUIDs, local by
        /// PathName. An unsaved document has an empty PathName, so SamePath returns false, and any
        /// exception also gives false.
        /// </summary>
        private static bool DocumentIsTarget(
            Document document,
            LinkReloadTarget target)
        {
            try
            {
                if (target.IsCloud)
                {
                    if (!document.IsModelInCloud)
                    {
                        return false;
                    }

                    ModelPath cloudPath =
                        document.GetCloudModelPath();
                    return cloudPath != null &&
                        cloudPath.GetProjectGUID() ==
                            target.ProjectGuid &&
                        cloudPath.GetModelGUID() ==
                            target.ModelGuid;
                }

                return !document.IsModelInCloud &&
                    SamePath(
                        document.PathName,
                        target.LocalPath
                    );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Either side blank gives false. GetFullPath resolves relative parts, so "C:\a\..\b\x.rvt"
        /// and "c:\B\X.RVT" compare equal ignoring case. If GetFullPath throws, the trimmed strings
        /// are compared instead.
        /// </summary>
        private static bool SamePath(
            string first,
            string second)
        {
            if (
                string.IsNullOrWhiteSpace(first) ||
                string.IsNullOrWhiteSpace(second)
            )
            {
                return false;
            }

            try
            {
                return string.Equals(
                    Path.GetFullPath(first),
                    Path.GetFullPath(second),
                    StringComparison
                        .OrdinalIgnoreCase
                );
            }
            catch
            {
                return string.Equals(
                    first.Trim(),
                    second.Trim(),
                    StringComparison.OrdinalIgnoreCase
                );
            }
        }

        /// <summary>版本诊断：文件由更新的 Revit 版本保存时返回 true。</summary>
        private static bool IsNewerFormat(
            string filePath, out string format)
        {
            // BasicFileInfo.Extract reads the file's header without opening the model, and the
            // using block disposes it. Format is read in its own try so a missing format string
            // does not hide the version flag. Any other failure returns false, so validation does
            // not stop here.
            format = string.Empty;
            try
            {
                using BasicFileInfo info =
                    BasicFileInfo.Extract(filePath);
                if (info == null)
                {
                    return false;
                }

                try
                {
                    format = info.Format ?? string.Empty;
                }
                catch
                {
                }

                return info.IsSavedInLaterVersion;
            }
            catch
            {
                return false;
            }
        }

        // -------------------------------------------------------- 项目缓存 --

        /// <summary>项目缓存目录: ApplicationData\&lt;应用目录&gt;\linkReloadRecentCloudResults\{标题}。</summary>
        public static string GetCacheFolder(Document document)
        {
            // Layout is ApplicationData, then the app folder from the string table, then a fixed
            // subfolder, then the cleaned document title. A null document uses the default name,
            // and documents whose titles clean to the same text share one folder.
            return Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder
                            .ApplicationData
                    ),
                    StringTable.AppFolderName(),
                    "linkReloadRecentCloudResults"
                ),
                SafeFolderName(
                    document?.Title ?? "当前项目"
                )
            );
        }

        /// <summary>把各链接当前目标写入缓存。</summary>
        public static string SaveReport(
            Document document,
            IEnumerable<LinkReloadRow> rows)
        {
            // CreateDirectory does nothing when the folder already exists.
            string folder = GetCacheFolder(document);
            Directory.CreateDirectory(folder);
            // The timestamp is zero-padded from year to second, so sorting file names in ordinal
            // order also sorts them by time; LoadLatestReport relies on this. Two saves in the
            // same second write the same path, and the later one overwrites the earlier.
            string reportPath = Path.Combine(
                folder,
                DateTime.Now.ToString(
                    "yyyy-MM-dd__HH-mm-ss",
                    CultureInfo.InvariantCulture
                ) + ".tsv"
            );

            StringBuilder builder = new StringBuilder();
            // The header has nine columns. LoadLatestReport skips this line and reads only the
            // first seven columns.
            builder.AppendLine(
                "LinkTypeId\tName\tIsCloud\tRegion\tProjectGuid\tModelGuid\t" +
                "CurrentPath\tTargetName\tTargetLocation"
            );
            foreach (LinkReloadRow row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                // Columns two to seven hold each row's current target; the chosen Target's name
                // and location are written last and are not read back. CleanField keeps a tab or
                // line break in a value from shifting columns or splitting a row.
                builder
                    .Append(
                        row.LinkTypeId.ToString(
                            CultureInfo.InvariantCulture
                        )
                    )
                    .Append('\t')
                    .Append(CleanField(row.LinkName))
                    .Append('\t')
                    .Append(
                        row.CurrentIsCloud ? "1" : "0"
                    )
                    .Append('\t')
                    .Append(
                        CleanField(row.CurrentRegion)
                    )
                    .Append('\t')
                    .Append(
                        row.CurrentProjectGuid
                            .ToString("D")
                    )
                    .Append('\t')
                    .Append(
                        row.CurrentModelGuid
                            .ToString("D")
                    )
                    .Append('\t')
                    .Append(
                        CleanField(row.CurrentPath)
                    )
                    .Append('\t')
                    .Append(
                        CleanField(
                            row.Target
                                ?.Name
                        )
                    )
                    .Append('\t')
                    .Append(
                        CleanField(
                            row.Target
                                ?.Location
                        )
                    )
                    .AppendLine();
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(
                reportPath,
                builder.ToString(),
                new UTF8Encoding(true)
            );
            return reportPath;
        }

        /// <summary>读取最近缓存；以链接类型 ID 为 key。</summary>
        public static Dictionary<
                long,
                LinkReloadTarget
            > LoadLatestReport(
                Document document,
                out string reportPath)
        {
            // Rebuilds targets from the newest report, keyed by link type id. When the cache
            // folder or any report is missing, it returns an empty dictionary and an empty
            // reportPath.
            reportPath = string.Empty;
            Dictionary<
                long,
                LinkReloadTarget
            > result =
                new Dictionary<
                    long,
                    LinkReloadTarget
                >();
            string folder = GetCacheFolder(document);
            if (!Directory.Exists(folder))
            {
                return result;
            }

            // The newest file is the first in descending ordinal order of file names.
            reportPath =
                Directory
                    .GetFiles(folder, "*.tsv")
                    .OrderByDescending(
                        f => f,
                        StringComparer.Ordinal
                    )
                    .FirstOrDefault()
                ?? string.Empty;
            if (reportPath.Length == 0)
            {
                return result;
            }

            // Skip(1) drops the header. Lines with fewer than seven fields or a non-numeric id are
            // skipped below.
            foreach (
                string line in File.ReadAllLines(
                             reportPath,
                             Encoding.UTF8
                         )
                         .Skip(1)
            )
            {
                string[] fields =
                    line.Split('\t');
                if (fields.Length < 7 ||
                    !long.TryParse(
                        fields[0],
                        NumberStyles
                            .Integer,
                        CultureInfo
                            .InvariantCulture,
                        out long linkTypeId
                    ))
                {
                    continue;
                }

                // Only "1" means cloud; any other value is read as local.
                bool isCloud = fields[2] == "1";
                LinkReloadTarget target =
                    new LinkReloadTarget
                    {
                        IsCloud = isCloud,
                        Name = fields[1]
                    };

                if (isCloud)
                {
                    // Cloud lines need both GUIDs to parse and be non-empty. A blank region gets
                    // the string-table default, and Location is a fixed string-table label.
                    if (!Guid.TryParse(
                            fields[4],
                            out Guid projectGuid
                        ) ||
                        !Guid.TryParse(
                            fields[5],
                            out Guid modelGuid
                        ) ||
                        projectGuid == Guid.Empty ||
                        modelGuid == Guid.Empty)
                    {
                        continue;
                    }

                    target.Region =
                        string.IsNullOrWhiteSpace(
                            fields[3]
                        )
                        ? StringTable.StringAt456()
                        : fields[3];
                    target.ProjectGuid =
                        projectGuid;
                    target.ModelGuid =
                        modelGuid;
                    target.Location =
                        StringTable.GetCachedString2208();
                }
                else
                {
                    // Local lines need a path. Name is then replaced by the file name taken from
                    // that path, so the Name column is kept only for cloud targets.
                    if (string.IsNullOrWhiteSpace(
                            fields[6]
                        ))
                    {
                        continue;
                    }

                    target.LocalPath =
                        fields[6];
                    target.Location =
                        Path.GetDirectoryName(
                            fields[6]
                        ) ??
                        string.Empty;
                    target.Name =
                        Path.GetFileName(
                            fields[6]
                        );
                }

                // A later line with the same id replaces the earlier one.
                result[linkTypeId] = target;
            }

            return result;
        }

        /// <summary>
        /// Replaces tab, CR and LF with spaces so a value stays inside one TSV cell; null becomes
        /// empty.
        /// </summary>
        private static string CleanField(string value)
        {
            return (value ?? string.Empty)
                .Replace('\t', ' ')
                .Replace('\r', ' ')
                .Replace('\n', ' ');
        }

        /// <summary>
        /// Example: "Project A.rvt" becomes "Project A". Characters invalid in file names become
        /// underscores, and an empty result falls back to the default name.
        /// </summary>
        private static string SafeFolderName(string title)
        {
            string result = StripRvtExtension(title);
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '_');
            }

            return result.Length == 0
                ? "当前项目"
                : result;
        }

        // ------------------------------------------------- 账号模式最近列表 --

        /// <summary>读取最近选过的文件夹(MRU)，字段 HubId|ProjectId|FolderId|Region|Breadcrumb；坏数据忽略。</summary>
        public static List<AccFolderRef> LoadRecentFolders()
        {
            // Stored as entries joined by ';', each with five '|' fields such as
            // "hub|project|folder|region|breadcrumb". Empty entries are removed, fields beyond the
            // fifth are ignored, and an entry with a blank project or folder id is dropped.
            List<AccFolderRef> folders =
                new List<AccFolderRef>();

            try
            {
                foreach (
                    string entry
                    in
                    UserSettings.GetValue(
                        LinkReloadRecentAccKey,
                        ""
                    )
                    .Split(
                        new[] { EntrySeparator },
                        StringSplitOptions
                            .RemoveEmptyEntries
                    )
                )
                {
                    string[] parts =
                        entry.Split(FieldSeparator);
                    if (parts.Length >= 5 &&
                        !string.IsNullOrWhiteSpace(
                            parts[1]
                        ) &&
                        !string.IsNullOrWhiteSpace(
                            parts[2]
                        ))
                    {
                        folders.Add(
                            new AccFolderRef
                            {
                                HubId = parts[0],
                                ProjectId =
                                    parts[1],
                                FolderId =
                                    parts[2],
                                Region =
                                    parts[3],
                                Breadcrumb =
                                    parts[4]
                            }
                        );
                    }
                }
            }
            catch
            {
                // 坏数据忽略，不中断。
            }

            return folders;
        }

        /// <summary>把文件夹置顶记入最近列表（去重，最多 8 个）。</summary>
        public static void RememberFolder(
            AccTreeNode node)
        {
            // Only folder nodes that have a FolderId are remembered.
            if (
                node == null ||
                node.Kind !=
                    AccNodeKind.Folder ||
                string.IsNullOrWhiteSpace(
                    node.FolderId
                )
            )
            {
                return;
            }

            try
            {
                // An existing entry with the same folder id (ignoring case) is removed, so the
                // folder moves to the front instead of appearing twice.
                List<AccFolderRef> folders =
                    LoadRecentFolders()
                        .Where(
                            f =>
                                !string.Equals(
                                    f.FolderId,
                                    node.FolderId,
                                    StringComparison
                                        .OrdinalIgnoreCase
                                )
                        )
                        .ToList();
                folders.Insert(
                    0,
                    new AccFolderRef
                    {
                        HubId = node.HubId,
                        ProjectId =
                            node.ProjectId,
                        FolderId =
                            node.FolderId,
                        Region =
                            node.Region,
                        Breadcrumb =
                            node.Breadcrumb
                    }
                );

                StringBuilder builder =
                    new StringBuilder();
                // Keeps the newest MaxRecentFolders. With that many stored entries, adding a
                // new folder drops the oldest one.
                foreach (
                    AccFolderRef folder
                    in
                    folders.Take(
                        MaxRecentFolders
                    )
                )
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(EntrySeparator);
                    }

                    // Each field is cleaned of both separators so the stored string splits back
                    // into the same entries and fields.
                    builder.Append(CleanRecentField(folder.HubId))
                        .Append(
                            FieldSeparator
                        )
                        .Append(
                            CleanRecentField(
                                folder.ProjectId
                            )
                        )
                        .Append(
                            FieldSeparator
                        )
                        .Append(
                            CleanRecentField(folder.FolderId)
                        )
                        .Append(
                            FieldSeparator
                        )
                        .Append(
                            CleanRecentField(
                                folder.Region
                            )
                        )
                        .Append(
                            FieldSeparator
                        )
                        .Append(
                            CleanRecentField(
                                folder.Breadcrumb
                            )
                        );
                }

                // A failure while loading or saving is swallowed, and the stored list stays as it
                // was.
                UserSettings.SetValue(
                    LinkReloadRecentAccKey,
                    builder.ToString()
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: a breadcrumb "A|B;C" is stored as "A B C", which keeps LoadRecentFolders' split
        /// counts right. The result is trimmed.
        /// </summary>
        private static string CleanRecentField(string value)
        {
            return (value ?? string.Empty)
                .Replace(FieldSeparator, ' ')
                .Replace(EntrySeparator, ' ')
                .Trim();
        }

        /// <summary>
        /// Matches names ending in ".&lt;digits&gt;.rvt", ".bak.rvt", ".backup.rvt" or ".rfa.rvt",
        /// ignoring case.
        /// </summary>
        private static readonly
            Regex BackupFilePattern = new Regex(
                @"\.(?:\d+|bak|backup|rfa)\.rvt$",
                RegexOptions.IgnoreCase
            );

        /// <summary>
        /// Group 1 is the shortest prefix before a space, dot, underscore or hyphen that is
        /// followed by v or rev and at least one digit; anything may follow.
        /// </summary>
        private static readonly
            Regex RevisionSuffixPattern = new Regex(
                @"^(.*?)(?:[ ._-](?:v|rev)\d+.*)$",
                RegexOptions.IgnoreCase
            );

        /// <summary>校验结果：GetIsValid 为 true 时可重载，否则 GetMessage 是原因。</summary>
        public sealed class ValidationResult
        {
            /// <summary>
            /// True only for results built by Ok. Blocked and Failed both leave it false, so
            /// callers check GetIsBlocking to tell "nothing to do" from an error.
            /// </summary>
            public bool GetIsValid()
            {
                return isValid;
            }

            /// <summary>
            /// Setters are private, so only the factory methods below set state and a result does
            /// not change after creation.
            /// </summary>
            private void SetIsValid(
                bool value)
            {
                isValid = value;
            }

            /// <summary>
            /// True only for results built by Blocked.
            /// </summary>
            public bool GetIsBlocking()
            {
                return isBlocking;
            }

            private void SetIsBlocking(
                bool value)
            {
                isBlocking = value;
            }

            /// <summary>
            /// Holds the reason for Blocked and Failed; empty for Ok.
            /// </summary>
            public string GetMessage()
            {
                return message;
            }

            private void SetMessage(
                string value)
            {
                message = value;
            }

            /// <summary>
            /// Valid, not blocking, empty message.
            /// </summary>
            public static ValidationResult Ok()
            {
                ValidationResult result =
                    new ValidationResult();
                result.SetIsValid(true);
                return result;
            }

            /// <summary>
            /// Not valid but blocking, for rows that need no reload.
            /// </summary>
            public static ValidationResult Blocked(
                string reason)
            {
                ValidationResult result =
                    new ValidationResult();
                result.SetIsBlocking(true);
                result.SetMessage(reason);
                return result;
            }

            /// <summary>
            /// Neither valid nor blocking; the message explains the error.
            /// </summary>
            public static ValidationResult Failed(
                string reason)
            {
                ValidationResult result =
                    new ValidationResult();
                result.SetMessage(reason);
                return result;
            }

            /// <summary>
            /// Starts empty, so GetMessage never returns null for an Ok result.
            /// </summary>
            private string message = string.Empty;

            private bool isValid;

            private bool isBlocking;
        }
    }
}
