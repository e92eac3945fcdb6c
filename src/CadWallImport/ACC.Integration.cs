/*
 * Lists the hubs, projects, folders and cloud models visible to the signed-in Revit account, and
 * turns those models into reload targets. Every catalog type and member is located by name through
 * reflection on the Revit API assembly and called through one invoke helper, so missing members
 * show up as null checks or exceptions at run time. LoadHubs fills a static hub cache. GetChildren
 * expands a node and records each project it sees in a case-insensitive map keyed by project ID.
 * CreateFolderNode and FromDocument rebuild a folder node from stored IDs by finding the owning
 * project in that map, or by walking the hubs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// Navegacao no catalogo de modelos do ACC (Autodesk Construction Cloud): hubs, projetos,
    /// pastas e modelos.
    ///
    /// Os tipos usados ficam no namespace ForgeDM do mesmo assembly do Document (RevitAPI) e
    /// nao sao expostos em tempo de compilacao. Por isso todo acesso aqui passa por Reflection.
    /// </summary>
    public static class AccTreeBrowser
    {
        /// <summary>
        /// Includes non-public and static members, so every lookup in this class also finds
        /// internal methods, properties and constructors.
        /// </summary>
        private const BindingFlags PU = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private const string NsForgeDM = "Autodesk.Revit.DB.ForgeDM.";

        // ============================================================
        // DIAGNOSTICO
        // ============================================================

        /// <summary>
        /// Verifica se a infraestrutura de descoberta ACC esta disponivel nesta sessao.
        /// NAO faz chamada de rede — so resolve tipos e metodos.
        /// </summary>
        public static bool TryValidate(out string mensagem)
        {
            mensagem = string.Empty;
            try
            {
                // LoadType returns null rather than throwing when a type is absent, which lets the
                // next check report all four together.
                var tHub = LoadType(StringTable.StringAt423());
                var tProject = LoadType(StringTable.StringAt424());
                var tFolder = LoadType(StringTable.StringAt425());
                var tModel = LoadType(StringTable.StringAt426());

                if (tHub == null || tProject == null || tFolder == null || tModel == null)
                {
                    mensagem = StringTable.StringAt427();
                    return false;
                }

                // Confere os metodos que usaremos. Sem eles, a descoberta nao funciona.
                var checks = new[]
                {
                    new { Owner = StringTable.StringAt423(), Method = StringTable.StringAt428() },
                    new { Owner = StringTable.StringAt423(), Method = StringTable.StringAt429() },
                    new { Owner = StringTable.StringAt424(), Method = StringTable.StringAt430() },
                    new { Owner = StringTable.StringAt425(), Method = StringTable.StringAt430() },
                    new { Owner = StringTable.StringAt425(), Method = StringTable.StringAt431() },
                    new { Owner = StringTable.StringAt426(), Method = StringTable.StringAt432() }
                };

                // Each entry is looked up as a parameterless method, matching how CallMethod and
                // LoadHubs later invoke them with no arguments.
                foreach (var c in checks)
                {
                    var t = LoadType(c.Owner);
                    if (t == null || t.GetMethod(c.Method, PU, null, Type.EmptyTypes, null) == null)
                    {
                        mensagem = StringTable.StringAt433() + c.Owner + StringTable.StringAt434() + c.Method + StringTable.StringAt435();
                        return false;
                    }
                }

                // Construtor da pasta (nao necessario para descoberta,
                // usado para reabrir pasta por ID).
                var hasCtor = GetFolderCtor() != null;
                // A missing folder constructor still reports success with a message, because
                // browsing works without it. Only CreateFolderNode and FromDocument, which rebuild
                // folders from IDs, would then throw.
                if (!hasCtor)
                {
                    mensagem = StringTable.StringAt436();
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                mensagem = StringTable.StringAt437() + ex.Message;
                return false;
            }
        }

        // ============================================================
        // CATALOGO (hubs, projetos, pastas, modelos)
        // ============================================================

        private static List<AccTreeNode> cacheHubs;

        /// <summary>
        /// Maps project ID to the project node last produced by GetChildren. GetChildren adds
        /// entries, LoadHubs clears them, and ResolveProjectHandleTreeNode reads them.
        /// </summary>
        private static readonly Dictionary<string, AccTreeNode> treeRefCache =
            new Dictionary<string, AccTreeNode>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lista os hubs disponiveis para a conta logada. Requer <see cref="Application.IsLoggedIn"/>.
        /// Resultado cacheado em memoria.
        /// </summary>
        public static List<AccTreeNode> LoadHubs(bool forceRefresh = false)
        {
            // A cached list is returned even when the user has signed out since it was built; only
            // forceRefresh repeats the login check and the call.
            if (cacheHubs != null && !forceRefresh) return cacheHubs;
            if (!Application.IsLoggedIn)
                throw new InvalidOperationException(StringTable.StringAt438());

            // The hub listing is invoked as a static method, so the target passed to Invoke is
            // null.
            var m = LoadType(StringTable.StringAt423()).GetMethod(StringTable.StringAt428(), PU, null, Type.EmptyTypes, null);
            var rawHubs = EnumerateIEnumerable(Invoke(m, null)) ?? new List<object>();

            var result = new List<AccTreeNode>();
            foreach (var h in rawHubs)
            {
                result.Add(new AccTreeNode
                {
                    Kind = AccNodeKind.Hub,
                    Handle = h,
                    Name = ReadName(h, StringTable.StringAt439()),
                    HubId = ReadName(h, StringTable.StringAt440()),
                    Region = SimplifyRegion(ReadName(h, StringTable.StringAt441())),
                    Breadcrumb = ReadName(h, StringTable.StringAt439())
                });
            }

            // Clearing the project map here keeps it from returning project nodes whose handles
            // came from an earlier hub list.
            cacheHubs = result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            treeRefCache.Clear();
            return cacheHubs;
        }

        /// <summary>
        /// Expande um nó do catálogo em filhos. Hub → projetos. Projeto ou pasta → pastas.
        /// </summary>
        public static List<AccTreeNode> GetChildren(AccTreeNode parent)
        {
            var list = new List<AccTreeNode>();
            if (parent?.Handle == null) return list;

            // Kinds other than Hub, Project and Folder fall through the switch and yield an empty
            // list.
            switch (parent.Kind)
            {
                case AccNodeKind.Hub:
                    {
                        var rawProjs = EnumerateIEnumerable(CallMethod(parent.Handle, StringTable.StringAt429()));
                        foreach (var p in rawProjs)
                        {
                            var proj = new AccTreeNode
                            {
                                Kind = AccNodeKind.Project,
                                Handle = p,
                                Name = ReadName(p, StringTable.StringAt439()),
                                HubId = parent.HubId,
                                ProjectId = ReadName(p, StringTable.StringAt440()),
                                Region = parent.Region,
                                Breadcrumb = parent.Name + StringTable.StringAt442() + ReadName(p, StringTable.StringAt439())
                            };
                            list.Add(proj);
                            // ReadName returns an empty string on any failure, so Length is safe
                            // here. Projects without an ID are listed but are never cached.
                            if (proj.ProjectId.Length > 0)
                                treeRefCache[proj.ProjectId] = proj;
                        }
                        break;
                    }
                case AccNodeKind.Project:
                case AccNodeKind.Folder:
                    {
                        var rawFolders = EnumerateIEnumerable(CallMethod(parent.Handle, StringTable.StringAt430()));
                        foreach (var f in rawFolders)
                        {
                            list.Add(new AccTreeNode
                            {
                                Kind = AccNodeKind.Folder,
                                Handle = f,
                                Name = ReadName(f, StringTable.StringAt439()),
                                HubId = parent.HubId,
                                ProjectId = parent.ProjectId,
                                FolderId = ReadName(f, StringTable.StringAt440()),
                                Region = parent.Region,
                                Breadcrumb = parent.Breadcrumb + StringTable.StringAt442() + ReadName(f, StringTable.StringAt439())
                            });
                        }
                        break;
                    }
            }

            // Children are sorted by name, ignoring case, on every call; the order from the
            // catalog is not kept.
            return list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Lista todos os <see cref="LinkReloadTarget"/> dentro de uma pasta
        /// (e, se desejado, de suas subpastas).
        /// </summary>
        public static List<LinkReloadTarget> CollectReloadTargets(AccTreeNode folder, bool includeSubfolders,
            int maxFolders, Func<bool> isCancelled, Action<string> onProgress, out bool truncated)
        {
            truncated = false;
            var results = new List<LinkReloadTarget>();
            if (folder?.Handle == null || folder.Kind != AccNodeKind.Folder) return results;

            // Breadth-first walk: the start folder is visited first, then its subfolders level by
            // level, as long as includeSubfolders is set.
            var queue = new Queue<AccTreeNode>();
            queue.Enqueue(folder);
            int visited = 0;

            while (queue.Count > 0)
            {
                if (isCancelled?.Invoke() == true) { truncated = true; break; }
                // The limit is clamped to at least one, so the start folder is always read. For
                // example, with maxFolders 0 the root is visited. If it has subfolders, the next
                // pass stops and sets truncated; with no subfolders the queue empties and
                // truncated stays false.
                if (visited >= Math.Max(1, maxFolders)) { truncated = true; break; }

                var cur = queue.Dequeue();
                visited++;
                onProgress?.Invoke(StringTable.StringAt443() + cur.Breadcrumb + StringTable.StringAt444());

                // Models are read only from the folder being visited; subfolders feed the queue
                // through GetChildren, which also sorts them by name.
                var models = EnumerateIEnumerable(CallMethod(cur.Handle, StringTable.StringAt431()));
                foreach (var mh in models)
                {
                    var target = BuildTarget(mh, cur.Breadcrumb);
                    if (target != null) results.Add(target);
                }

                if (includeSubfolders)
                {
                    foreach (var child in GetChildren(cur))
                        queue.Enqueue(child);
                }
            }
            return results;
        }

        private static LinkReloadTarget BuildTarget(object modelHandle, string breadcrumb)
        {
            try
            {
                // Only models whose path is a ModelPath with CloudPath set become targets;
                // anything else is skipped.
                var modelPath = CallMethod(modelHandle, StringTable.StringAt432()) as ModelPath;
                if (modelPath == null || !modelPath.CloudPath)
                    return null;

                Guid projectGuid = modelPath.GetProjectGUID();
                Guid modelGuid = modelPath.GetModelGUID();
                // A target needs both GUIDs, since those identify the cloud model when a link is
                // reloaded.
                if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
                    return null;

                string name = ReadName(modelHandle, StringTable.StringAt439());
                // A model with a blank name falls back to its model GUID in string form.
                if (name.Length == 0) name = modelGuid.ToString();

                return new LinkReloadTarget
                {
                    Name = name,
                    Location = breadcrumb ?? string.Empty,
                    IsCloud = true,
                    Region = SimplifyRegion(modelPath.Region),
                    ProjectGuid = projectGuid,
                    ModelGuid = modelGuid
                };
            }
            catch { return null; }
        }

        // ============================================================
        // CONTEXTO DE PASTA ACC A PARTIR DE IDs
        // ============================================================

        /// <summary>
        /// Cria um nó de pasta ACC a partir de IDs guardados (reconstrução após reinício).
        /// </summary>
        public static AccTreeNode CreateFolderNode(string hubIdHandleRaw, string cloudProjectIdVal,
            string cloudFolderId, string displayBreadcrumb)
        {
            if (string.IsNullOrWhiteSpace(cloudProjectIdVal))
                throw new InvalidOperationException(StringTable.StringAt445());
            if (string.IsNullOrWhiteSpace(cloudFolderId))
                throw new InvalidOperationException(StringTable.StringAt446());

            // The project ID is normalised by adding a fixed prefix only when it is missing,
            // ignoring case. For example, an ID without it becomes prefix plus ID, while one that
            // already starts with it is kept as is. This matches the form stored as keys in the
            // project map.
            string proj = cloudProjectIdVal.Trim();
            if (!proj.StartsWith(StringTable.StringAt447(), StringComparison.OrdinalIgnoreCase))
                proj = StringTable.StringAt447() + proj;

            // An empty hub ID makes the lookup search every hub.
            var parent = ResolveProjectHandleTreeNode(hubIdHandleRaw, proj);
            if (parent == null)
                throw new InvalidOperationException(StringTable.StringAt448());

            var folderCtor = GetFolderCtor();
            if (folderCtor == null)
                throw new InvalidOperationException(StringTable.StringAt449());

            // The folder handle is built with the project handle, the trimmed folder ID and an
            // empty string; it is not checked against the catalog at this point.
            var handle = Invoke((MethodBase)folderCtor, null, new object[] { parent.Handle, cloudFolderId.Trim(), string.Empty });
            // With a breadcrumb, the node name is its last segment. Without one, a fixed fallback
            // name is used and the breadcrumb is the project's breadcrumb plus a fixed suffix.
            return new AccTreeNode
            {
                Kind = AccNodeKind.Folder,
                Handle = handle,
                Name = string.IsNullOrWhiteSpace(displayBreadcrumb) ? StringTable.StringAt450() : StripBreadcrumbLeafSegment(displayBreadcrumb),
                HubId = parent.HubId,
                ProjectId = parent.ProjectId,
                FolderId = cloudFolderId.Trim(),
                Region = parent.Region,
                Breadcrumb = string.IsNullOrWhiteSpace(displayBreadcrumb) ? parent.Breadcrumb + StringTable.StringAt451() : displayBreadcrumb
            };
        }

        /// <summary>
        /// Builds a folder node for the cloud folder holding the open document. It throws if the
        /// document is null or is not a cloud model, and CreateFolderNode throws if the folder ID
        /// comes back empty.
        /// </summary>
        public static AccTreeNode FromDocument(Document doc)
        {
            if (doc == null || !doc.IsModelInCloud) throw new InvalidOperationException(StringTable.StringAt452());
            string hubRaw = doc.GetHubId() ?? string.Empty;
            string projectRaw = doc.GetProjectId() ?? string.Empty;
            string folderId = doc.GetCloudFolderId(true) ?? string.Empty;
            // This lookup only supplies the displayed breadcrumb. CreateFolderNode repeats it with
            // the raw project ID, which it normalises itself, and then finds the cached project.
            var inRef = ResolveProjectHandleTreeNode(hubRaw, projectRaw.StartsWith(StringTable.StringAt447(), StringComparison.OrdinalIgnoreCase)
                ? projectRaw
                : StringTable.StringAt447() + projectRaw);
            // When the project cannot be found here, a fixed fallback text replaces its breadcrumb
            // instead of failing. CreateFolderNode will still throw for the missing project.
            string synthetic = (inRef != null ? inRef.Breadcrumb : StringTable.StringAt453()) + StringTable.StringAt454();
            return CreateFolderNode(hubRaw, projectRaw, folderId, synthetic);
        }

        private static AccTreeNode ResolveProjectHandleTreeNode(string hubIdHandleRaw, string cloudProjectIdNormalized)
        {
            // A cache hit ignores the hub ID entirely; the first project node cached under that ID
            // is returned.
            if (treeRefCache.TryGetValue(cloudProjectIdNormalized, out var ok))
                return ok;
            // LoadHubs throws when no cached list exists and nobody is logged in. Walking each
            // hub's children also refills the project map as a side effect.
            foreach (var h in LoadHubs(false))
            {
                if (!string.IsNullOrWhiteSpace(hubIdHandleRaw) && !string.Equals(h.HubId, hubIdHandleRaw, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var p in GetChildren(h))
                {
                    if (string.Equals(p.ProjectId, cloudProjectIdNormalized, StringComparison.OrdinalIgnoreCase))
                        return p;
                }
            }

            // When a hub ID was given but did not lead to the project, every hub is searched once
            // more. The retry passes an empty hub ID, so the recursion is at most one level deep.
            return string.IsNullOrWhiteSpace(hubIdHandleRaw) ? null : ResolveProjectHandleTreeNode(string.Empty, cloudProjectIdNormalized);
        }

        static ConstructorInfo GetFolderCtor()
        {
            var tFolder = LoadType(StringTable.StringAt425());
            var tProject = LoadType(StringTable.StringAt424());
            if (tFolder == null || tProject == null) return null;
            // The lookup wants a constructor taking (project, string, string), which is the shape
            // CreateFolderNode invokes.
            return tFolder.GetConstructor(PU, null, new[] { tProject, typeof(string), typeof(string) }, null);
        }

        // ============================================================
        // REFLECTION PLUMBING
        // ============================================================

        static Type LoadType(string shortName)
        {
            // Types are looked up in the assembly that defines Document. The name is a prefix from
            // the string table followed by the short name, and null is returned when the type does
            // not exist.
            return typeof(Document).Assembly.GetType(StringTable.StringAt455() + shortName, false);
        }

        /// <summary>
        /// Reads a named property and returns it only if it is a string. A null handle, a missing
        /// property, a non-string value or a throwing getter all give an empty string.
        /// </summary>
        static string ReadName(object handle, string getter)
        {
            try
            {
                var t = handle?.GetType();
                var prop = t?.GetProperty(getter, PU);
                return prop?.GetValue(handle, null) as string ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Invokes a parameterless instance method by name and throws MissingMethodException when
        /// it is absent, unlike ReadName, which swallows failures.
        /// </summary>
        static object CallMethod(object handle, string methodName)
        {
            var m = handle.GetType().GetMethod(methodName, PU, null, Type.EmptyTypes, null);
            if (m == null) throw new MissingMethodException(handle.GetType().Name, methodName);
            return Invoke(m, handle);
        }

        /// <summary>
        /// Constructors are invoked without a target; methods use target, which is null for static
        /// calls.
        /// </summary>
        static object Invoke(MethodBase m, object target, object[] args = null)
        {
            try
            {
                if (m is ConstructorInfo ctor)
                    return ctor.Invoke(args);
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Rethrows the inner exception with its original stack trace instead of the
                // reflection wrapper. The bare throw after it is only there because C# requires
                // every path to return or throw.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw(); throw;
            }
        }

        // Enumera de forma não genérica, ignorando itens nulos.
        static IEnumerable<object> EnumerateIEnumerable(object o)
        {
            if (o is System.Collections.IEnumerable seq)
            {
                foreach (var item in seq)
                {
                    if (item != null) yield return item;
                }
            }
        }

        static string SimplifyRegion(string region)
        {
            // A blank region becomes a fixed default text; any other value is only trimmed.
            if (string.IsNullOrWhiteSpace(region)) return StringTable.StringAt456();
            return region.Trim();
        }

        /// <summary>
        /// Último segmento do breadcrumb (após <c>›</c>).
        /// </summary>
        static string StripBreadcrumbLeafSegment(string breadcrumb)
        {
            string s = breadcrumb ?? string.Empty;
            // For example, "Hub › Project › Folder" yields "Folder". A string with no separator,
            // or one that ends in the separator, is returned whole and untrimmed.
            int i = s.LastIndexOf('›');
            if (i < 0 || i >= s.Length - 1) return s;
            return s.Substring(i + 1).Trim();
        }
    }
}
