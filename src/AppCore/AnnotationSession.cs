/*
 * Keeps an annotation model in memory: welds, lines, shapes, stickers, parameter groups and
 * settings. It carries out edits to that model. Most editing methods serialize the whole model to
 * JSON before changing it and push that string onto an undo stack; while a compound mutation is
 * open, one snapshot taken at its start is pushed when it ends instead. Undo and Redo swap
 * whole-model snapshots between two stacks. Edits also record dirty ids and pages, which
 * DirtyPageSet, RemovedSinceSave and StickerChangedPages report to a saver. OnSaveOk clears those
 * records and stores the saved ids as the baseline for later delta saves. Subscribers learn of
 * changes through ChangeTicked and of the dirty-page threshold through AutosaveRequested, and any
 * exception they throw is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// A sealed class whose model lists are public fields. Removals and snapshot application
    /// replace these lists with new instances, so a reference to a list kept by a caller can go
    /// stale after those calls.
    /// </summary>
    public sealed class AnnotationSession
    {
        /// <summary>
        /// Copied by TakeLoaded and CloneForSave and cleared by OnSaveOk. Nothing in this class
        /// sets it to true.
        /// </summary>
        public bool ForceFullOnce;
        /// <summary>
        /// Latch that lets AutosaveRequested fire at most once until OnSaveOk or ClearUndoRedo
        /// resets it.
        /// </summary>
        private bool autosavePagesFired;
        /// <summary>
        /// Maximum number of undo entries kept after the byte trim in PushUndoSnapshot.
        /// </summary>
        private const int UndoLimit = 30;
        /// <summary>
        /// Compared against the summed string Length of the undo entries, so it limits characters,
        /// not encoded bytes.
        /// </summary>
        private const long UndoByteCap = 67108864L;
        /// <summary>
        /// Set by OnSaveOk so HasSaveBaseline stays true even when the saved model held no ids.
        /// </summary>
        private bool baselineSet;
        /// <summary>
        /// Nesting depth of Begin/EndCompoundMutation. compoundSnap holds the snapshot taken when
        /// the depth went from 0 to 1.
        /// </summary>
        private int compoundDepth;
        private string compoundSnap;

        // ---- 自动保存钩：脏页数达到阈值时触发 ----
        public event Action AutosaveRequested;

        // 模型变更通知；订阅方抛出的异常在此吸收，不影响编辑路径。
        private void TickChange()
        {
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot leave a null invoke.
            var h = ChangeTicked;
            if (h != null) { try { h(); } catch { } }
        }

        // ---- 变更检测钩（编辑、撤销、重做都会触发）----
        public event Action ChangeTicked;
        // 公共入口：供不经过编辑方法的直改路径补发变更通知。
        public void NoteUserChange() { TickChange(); }

        // ---- 本局会话状态 ----
        public bool ParamDirty { get; private set; }
        /// <summary>
        /// Set by removals, shape edits and snapshot application. Cleared by OnSaveOk and
        /// ClearUndoRedo.
        /// </summary>
        public bool IdentityChanged { get; set; }
        // HasSaveBaseline: 本局会话是否已经存在可供增量保存比对的"保存基线"
        // （即 lastIds 记录或 baselineSet 任一为真）。
        public bool HasSaveBaseline {
            // Example: after a load with no save yet, lastIds is empty and baselineSet is false,
            // so this returns false.
            get { return lastIds.Count > 0 || baselineSet; }
        }
        // 连续成功的增量保存次数；全量保存后归零。
        public int DeltaCount { get; private set; }

        // ---- 撤销/重做快照（深拷贝通过序列化实现）----
        private readonly List<string> undoStack = new List<string>();
        /// <summary>
        /// Cleared by every PushUndoSnapshot, so a new edit discards the redo history.
        /// </summary>
        private readonly List<string> redoStack = new List<string>();

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large models, including sticker image
        /// strings, can be serialized without hitting the serializer's length limit.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Serializes the model under short keys that match the field names of SnapObj, so
        /// ApplySnapshot can read the string back. When the total Img length of all stickers
        /// exceeds 8,388,608 characters, stickers are copied without Img to keep the snapshot
        /// small. For example, two 5,000,000-character images sum to 10,000,000 and are dropped.
        /// ApplySnapshot later refills them by id from the live stickers.
        /// </summary>
        public string SnapshotNow()
        {
            long imgChars = 0;
            foreach (var st in Stickers) if (st != null && st.Img != null) imgChars += st.Img.Length;
            // Below the threshold the live list is serialized directly. The string is produced
            // immediately, so it still captures the state at this moment.
            List<Sticker> cleanSt = imgChars > 8L * 1024 * 1024
                ? Stickers.Select(st => new Sticker { Id = st.Id, Page = st.Page, X = st.X, Y = st.Y, W = st.W, H = st.H, Img = null }).ToList()
                : Stickers;
            var model = new Dictionary<string, object> {
                { "a", Annos }, { "l", Lines }, { "sh", Shapes }, { "s", cleanSt }, { "p", WeldParams }
            };
            return json.Serialize(model);
        }

        /// <summary>
        /// Inside a compound mutation this does nothing. The snapshot taken at the outermost Begin
        /// stands for the whole group.
        /// </summary>
        public void SnapshotBeforeMutation()
        {
            if (compoundDepth > 0) return; // 复合编辑中：结束时统一入栈
            PushUndoSnapshot(SnapshotNow());
        }

        public bool InCompoundMutation { get { return compoundDepth > 0; } }
        public void BeginCompoundMutation()
        {
            // Post-increment: only the call that raises the depth from 0 takes a snapshot, and
            // nested Begins only count.
            if (compoundDepth++ == 0) compoundSnap = SnapshotNow();
        }
        public void EndCompoundMutation(bool commit = true)
        {
            // An End without a matching Begin is ignored. Inner Ends only decrement. The outermost
            // End pushes the pre-compound snapshot when commit is true. With commit false it drops
            // the snapshot and leaves the model as it is.
            if (compoundDepth == 0) return;
            if (--compoundDepth > 0) return;
            var pre = compoundSnap; compoundSnap = null;
            if (!commit || pre == null) return; // 取消 → 不入栈
            PushUndoSnapshot(pre); // 入栈复合编辑开始前的快照
        }
        /// <summary>
        /// Appends the snapshot, then sums the lengths of all entries. While the sum exceeds
        /// UndoByteCap it drops the oldest entry, always keeping at least the newest. It then drops
        /// one more oldest entry if the count is above UndoLimit. Example: 31 entries within the
        /// byte cap become 30.
        /// </summary>
        private void PushUndoSnapshot(string snap)
        {
            if (snap == null) return;
            undoStack.Add(snap);
            long bytes = snap.Length;
            for (int i = undoStack.Count - 2; i >= 0; i--) bytes += undoStack[i].Length;
            while (undoStack.Count > 1 && bytes > UndoByteCap) { bytes -= undoStack[0].Length; undoStack.RemoveAt(0); }
            if (undoStack.Count > UndoLimit) undoStack.RemoveAt(0);
            redoStack.Clear();
        }

        /// <summary>
        /// Annos and Lines are replaced, falling back to empty lists when absent. Shapes, stickers
        /// and params are replaced only when the snapshot carries them. Dirty sets are not touched.
        /// IdentityChanged is set because ids may have appeared or vanished.
        /// </summary>
        private void ApplySnapshot(string snap)
        {
            var m = json.Deserialize<SnapObj>(snap);
            Annos = m?.a ?? new List<AppAnno>();
            Lines = m?.l ?? new List<TalrolorLine>();
            if (m != null && m.sh != null) Shapes = m.sh;
            if (m != null && m.s != null)
            {
                // Index of the live stickers by id. On duplicate ids the first occurrence wins.
                // Image-less snapshot entries recover their Img from this index.
                var cur = new Dictionary<string, Sticker>();
                foreach (var st in Stickers) if (st != null && st.Id != null && !cur.ContainsKey(st.Id)) cur[st.Id] = st;
                Stickers = m.s.Select(sn =>
                {
                    // Entries that kept their image, or that have no id to look up, are returned
                    // as they are.
                    if (sn == null || sn.Id == null || sn.Img != null) return sn;
                    Sticker have;
                    if (cur.TryGetValue(sn.Id, out have) && have.Img != null)
                        return new Sticker { Id = sn.Id, Page = sn.Page, X = sn.X, Y = sn.Y, W = sn.W, H = sn.H, Img = have.Img };
                    return sn;
                }).ToList();
            }
            if (m != null && m.p != null) WeldParams = m.p;
            IdentityChanged = true;
        }

        /// <summary>
        /// Applies a snapshot without touching either stack and without raising ChangeTicked.
        /// </summary>
        internal void ApplySnapshotRaw(string snap) { ApplySnapshot(snap); }

        public bool CanUndo { get { return undoStack.Count > 0; } }
        public bool CanRedo { get { return redoStack.Count > 0; } }

        /// <summary>
        /// The current state is pushed to redo before the top undo entry is applied, so Redo
        /// returns to exactly this state. The entry is removed only after it has been applied.
        /// </summary>
        public bool Undo()
        {
            if (undoStack.Count == 0) return false;
            redoStack.Add(SnapshotNow());
            ApplySnapshot(undoStack[undoStack.Count - 1]);
            undoStack.RemoveAt(undoStack.Count - 1);
            TickChange();
            return true;
        }
        public bool Redo()
        {
            if (redoStack.Count == 0) return false;
            // Pushes straight onto undoStack instead of going through PushUndoSnapshot. As a
            // result, the redo stack survives and no trimming happens.
            undoStack.Add(SnapshotNow());
            ApplySnapshot(redoStack[redoStack.Count - 1]);
            redoStack.RemoveAt(redoStack.Count - 1);
            TickChange();
            return true;
        }

        // 重置撤销/重做栈、全部脏集与保存基线。
        public void ClearUndoRedo()
        {
            // Also resets the baseline, so afterwards HasSaveBaseline is false and
            // RemovedSinceSave is empty until the next OnSaveOk.
            undoStack.Clear(); redoStack.Clear();
            dirtyAnnoIds.Clear(); dirtyLineIds.Clear(); dirtyPages.Clear();
            stickerDirtyPages.Clear(); stickerRemovedPages.Clear();
            ParamDirty = false; IdentityChanged = false; autosavePagesFired = false;
            lastIds.Clear(); baselineSet = false; DeltaCount = 0;
        }
        /// <summary>Takes over what AnnoLoader.LoadInto put into another session (a load off the UI thread), as if loaded here.</summary>
        public void TakeLoaded(AnnotationSession from)
        {
            // Clears history and baseline first, then copies the contents into this session's
            // existing list objects with Clear and AddRange instead of swapping references. Of the
            // dirty state, only dirtyAnnoIds and stickerDirtyPages are carried over.
            ClearUndoRedo();
            Annos.Clear(); Annos.AddRange(from.Annos); Lines.Clear(); Lines.AddRange(from.Lines);
            Shapes.Clear(); Shapes.AddRange(from.Shapes); Stickers.Clear(); Stickers.AddRange(from.Stickers);
            WeldParams.Clear(); WeldParams.AddRange(from.WeldParams);
            Settings = from.Settings; Scale = from.Scale; DefaultParamId = from.DefaultParamId;
            IdentityChanged = from.IdentityChanged; ForceFullOnce = from.ForceFullOnce;
            LoadAdaptNote = from.LoadAdaptNote; SelfHealNote = from.SelfHealNote;
            dirtyAnnoIds.UnionWith(from.dirtyAnnoIds); stickerDirtyPages.UnionWith(from.stickerDirtyPages);
            TickChange();
        }
        /// <summary>
        /// Removes the newest undo entry without applying it. The redo stack is left untouched.
        /// </summary>
        public void DiscardLastSnapshot() { if (undoStack.Count > 0) undoStack.RemoveAt(undoStack.Count - 1); }

        // ---- 写盘用会话副本：JSON 往返生成，失败返回 null ----
        public AnnotationSession CloneForSave()
        {
            // Round-trips the listed members through a fresh serializer into a new
            // AnnotationSession. Anything left out of the dictionary, such as dirty sets, lastIds
            // and the undo stacks, starts empty in the copy. Any exception during the round trip
            // returns null.
            try
            {
                var sz = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var part = new Dictionary<string, object> {
                    { "Annos", Annos }, { "Lines", Lines }, { "Stickers", Stickers },
                    { "WeldParams", WeldParams }, { "Settings", Settings },
                    { "PageCount", PageCount }, { "Scale", Scale },
                    { "DefaultParamId", DefaultParamId },
                    { "ForceFullOnce", ForceFullOnce }, { "IdentityChanged", IdentityChanged },
                    { "ParamDirty", ParamDirty }
                };
                var copy = sz.Deserialize<AnnotationSession>(sz.Serialize(part));
                // ParamDirty has a private setter, so it is assigned here after deserializing.
                copy.ParamDirty = ParamDirty;
                return copy;
            }
            catch { return null; }
        }
        // 脏集与身份变更标志在写盘成功之后由 OnSaveOk 清理。
        private readonly HashSet<string> dirtyAnnoIds = new HashSet<string>();
        private readonly HashSet<string> dirtyLineIds = new HashSet<string>();
        private readonly HashSet<int> dirtyPages = new HashSet<int>();
        /// <summary>
        /// Saved baseline: maps each id to the pair (page clamped to at least 1, kind), where kind
        /// 0 is an anno and kind 1 is a line. Rebuilt only by OnSaveOk.
        /// </summary>
        private Dictionary<string, KeyValuePair<int, int>> lastIds = new Dictionary<string, KeyValuePair<int, int>>();
        /// <summary>
        /// Each Mark method records its item and then rechecks the autosave threshold. MarkPage
        /// ignores pages of 0 or below.
        /// </summary>
        public void MarkAnnoId(string id) { if (id != null) dirtyAnnoIds.Add(id); MaybeAutosaveByPages(); }
        public void MarkLineId(string id) { if (id != null) dirtyLineIds.Add(id); MaybeAutosaveByPages(); }
        public void MarkPage(int page) { if (page > 0) dirtyPages.Add(page); MaybeAutosaveByPages(); }
        public void MarkParamDirty() { ParamDirty = true; MaybeAutosaveByPages(); }
        public void MarkSettingsDirty() { MarkPage(0); }

        // ---- 自动保存触发：脏页计数达到 5 时请求一次，保存成功后重新启用 ----
        private void MaybeAutosaveByPages()
        {
            // Fires once when dirtyPages alone holds 5 pages. Otherwise, if anything else is
            // dirty, it sums dirtyPages.Count and the pages of at least 1 in DirtyPageSet.
            // Example: dirtyPages {1,2} plus a dirty anno on page 3 gives the set {1,2,3}, so eff
            // is 2+3=5 and it fires.
            if (autosavePagesFired) return;
            if (dirtyPages.Count >= 5)
            {
                autosavePagesFired = true;
                var hAuto = AutosaveRequested;
                if (hAuto != null) { try { hAuto(); } catch { } }
                return;
            }
            if (dirtyAnnoIds.Count == 0 && dirtyLineIds.Count == 0 && !ParamDirty) return;
            int eff = dirtyPages.Count;
            foreach (int p in DirtyPageSet()) { if (p >= 1) { eff += 1; } }
            if (eff >= 5)
            {
                autosavePagesFired = true;
                var hAuto = AutosaveRequested;
                if (hAuto != null) { try { hAuto(); } catch { } }
            }
        }

        // 脏页集：脏锚/直线的 Page（钳至少 1）∪ dirtyPages ∪ 参数库变更占位 -1。
        public HashSet<int> DirtyPageSet()
        {
            // Ids that are dirty but no longer present in Annos or Lines contribute nothing. An
            // item on page 0 or below counts as page 1.
            var r = new HashSet<int>(dirtyPages);
            foreach (var a in Annos) { if (a != null && a.Id != null && dirtyAnnoIds.Contains(a.Id)) r.Add(Math.Max(1, a.Page)); }
            foreach (var l in Lines) { if (l != null && l.Id != null && dirtyLineIds.Contains(l.Id)) r.Add(Math.Max(1, l.Page)); }
            if (ParamDirty) r.Add(-1);
            return r;
        }

        /// <summary>
        /// Clears every dirty record, rearms the autosave latch and rebuilds the baseline from the
        /// saved model. DeltaCount counts delta saves in a row: three deltas then a full save gives
        /// 1, 2, 3, 0.
        /// </summary>
        public void OnSaveOk(bool wasDelta)
        {
            dirtyAnnoIds.Clear(); dirtyLineIds.Clear(); dirtyPages.Clear();
            stickerDirtyPages.Clear(); stickerRemovedPages.Clear();
            ParamDirty = false; IdentityChanged = false; ForceFullOnce = false;
            autosavePagesFired = false;
            // 基线刷新：每个身份码只记首次出现的页码。
            lastIds.Clear();
            // Annos are recorded before lines, so when a line shares an anno's id the anno entry
            // with kind 0 is kept.
            foreach (var a in Annos) { if (a != null && a.Id != null && !lastIds.ContainsKey(a.Id)) lastIds[a.Id] = new KeyValuePair<int, int>(Math.Max(1, a.Page), 0); }
            foreach (var l in Lines) { if (l != null && l.Id != null && !lastIds.ContainsKey(l.Id)) lastIds[l.Id] = new KeyValuePair<int, int>(Math.Max(1, l.Page), 1); }
            baselineSet = true;
            DeltaCount = wasDelta ? DeltaCount + 1 : 0;
        }

        // ---- 身份变更上报 ----
        private int stickerSeq = 0;
        /// <summary>
        /// Reports baseline ids that are no longer present among annos or lines, each as page, id
        /// and kind. The list is empty until the first OnSaveOk. An item that only moved keeps its
        /// id and is not reported.
        /// </summary>
        public List<Dictionary<string, object>> RemovedSinceSave()
        {
            var cur = new HashSet<string>();
            foreach (var a in Annos) if (a != null && a.Id != null) cur.Add(a.Id);
            foreach (var l in Lines) if (l != null && l.Id != null) cur.Add(l.Id);
            var removed = new List<Dictionary<string, object>>();
            foreach (var kv in lastIds) if (!cur.Contains(kv.Key)) removed.Add(new Dictionary<string, object> {
                { "page", kv.Value.Key }, { "id", kv.Key }, { "kind", kv.Value.Value }
            });
            return removed;
        }

        // ---- 新建焊口标注 ----
        public AppAnno AddWeld(int page, double leaderX, double leaderY, double bubbleX, double bubbleY,
            string presetColor = null, AppAnno template = null)
        {
            // The snapshot is taken before StartNum is clamped, so undo also restores the old
            // StartNum. The Cast to Weld requires every Annos entry to be a Weld.
            SnapshotBeforeMutation();
            if (Settings.StartNum < 1) Settings.StartNum = 1;
            var w = Numbering.BuildWeldObject(new BuildOpts {
                Annotations = Annos.Cast<Weld>().ToList(), Settings = Settings, Template = template,
                PresetColor = presetColor, Page = page, LeaderX = leaderX, LeaderY = leaderY, BubbleX = bubbleX, BubbleY = bubbleY,
                PickColor = () => PickNewAnnoColor()
            });
            var anno = AppAnno.FromWeld(w, null);
            // Without a template, the new anno takes its text fields from the current settings,
            // with null turned into an empty string.
            if (template == null)
            {
                anno.Prefix = Settings.Prefix ?? ""; anno.Suffix = Settings.Suffix ?? "";
                anno.Remark = Settings.Remark ?? ""; anno.Spec = Settings.Spec ?? "";
                anno.Material = Settings.Material ?? "";
                anno.Thickness = Settings.Thickness ?? ""; anno.LineNumber = Settings.LineNumber ?? "";
            }
            // id 重复时追加序号后缀去重。
            var baseId = anno.Id;
            // Example: if "12" and "12-1" exist, the loop tries "12-1" and ends with "12-2".
            for (int idx = 1; Annos.Any(a => a != null && a.Id == anno.Id); idx++)
                anno.Id = baseId + "-" + idx;
            // 新锚参数组：默认组存在就挂默认组；否则按参数元组匹配已有组或新建组。
            string defGid = null;
            // The default group is used only if a group with that exact id (ordinal match) exists.
            // Otherwise a null TupleKey leaves ParamId null, and a non-null key reuses a matching
            // group or creates one and sets ParamDirty.
            if (!string.IsNullOrEmpty(DefaultParamId) && WeldParams.Any(g => g != null && string.Equals(g.Id, DefaultParamId, StringComparison.Ordinal)))
            {
                defGid = DefaultParamId;
            }
            else
            {
                var tKey = WeldParamLib.TupleKey(anno);
                if (tKey != null)
                {
                    var pm = WeldParamLib.MatchByTuple(WeldParams, new Dictionary<string, string> {
                        { "lineNumber", anno.LineNumber ?? "" }, { "spec", anno.Spec ?? "" }, { "material", anno.Material ?? "" },
                        { "thickness", anno.Thickness ?? "" }, { "remark", anno.Remark ?? "" }
                    });
                    if (pm != null) defGid = pm.Id;
                    else
                    {
                        var np = new WeldParam { Id = WeldParamLib.NextParamId(WeldParams), LineNumber = anno.LineNumber ?? "", Spec = anno.Spec ?? "", Material = anno.Material ?? "", Thickness = anno.Thickness ?? "", Remark = anno.Remark ?? "" };
                        WeldParams.Add(np); defGid = np.Id; ParamDirty = true;
                    }
                }
            }
            anno.ParamId = defGid;
            Annos.Add(anno);
            MarkAnnoId(anno.Id);
            TickChange();
            // StartNum advances by one for each added weld and is clamped again in case the
            // builder lowered it.
            if (Settings.StartNum < 1) Settings.StartNum = 1;
            Settings.StartNum += 1;
            return anno;
        }

        // 随机色开启时按调色板循环取色，否则使用设置中的标注色。
        private string PickNewAnnoColor()
        {
            // paletteIdx is static and shared by all sessions. It advances before the read, so
            // from the start value 0 the first pick is Palette[1], and after index 7 it wraps to
            // 0.
            if (Settings.RandomColor)
            {
                paletteIdx = (paletteIdx + 1) % Palette.Length;
                return Palette[paletteIdx];
            }
            return Settings.AnnoColor;
        }
        public static readonly string[] Palette = { "#E60000", "#0070C0", "#00B050", "#FF8C00", "#7030A0", "#00B0F0", "#7030A0", "#C00000" };
        private static int paletteIdx = 0;
        private static int lineSeq = 0;

        // ---- 删除 ----
        public bool RemoveAnno(string id)
        {
            // The existence check comes before the snapshot, so a missing id leaves no undo entry.
            // The removal is reported through IdentityChanged and RemovedSinceSave, not through
            // dirty ids.
            if (!Annos.Any(a => a.Id == id)) return false;
            SnapshotBeforeMutation();
            Annos = Annos.Where(a => a.Id != id).ToList();
            IdentityChanged = true;
            TickChange();
            return true;
        }
        public int RemoveMany(IEnumerable<string> ids)
        {
            // A null input is treated as empty, and duplicate ids collapse in the set. The return
            // value counts matching annos, not input ids.
            var set = new HashSet<string>(ids ?? new string[0]);
            var hit = Annos.Count(a => a.Id != null && set.Contains(a.Id));
            if (set.Count == 0 || hit == 0) return 0;
            SnapshotBeforeMutation();
            Annos = Annos.Where(a => a.Id == null || !set.Contains(a.Id)).ToList();
            IdentityChanged = true;
            TickChange();
            return hit;
        }

        // 编号重置：起始号归 1，清空前后缀与参数字段。
        public void RenumberReset()
        {
            // One snapshot covers all the settings changes below, so a single undo reverts the
            // whole reset.
            SnapshotBeforeMutation();
            Settings.StartNum = 1;
            Settings.Prefix = ""; Settings.Suffix = "";
            Settings.Spec = ""; Settings.Material = ""; Settings.Thickness = ""; Settings.LineNumber = ""; Settings.Remark = "";
            MarkPage(0);
        }

        // ---- 批量编辑 ----
        // 事前整组 snapshot（批量一次 = 一条撤销）；算法作用于标注副本，命中后把
        // 编号/文字/样式字段写回会话中的标注；选中锚的参数字段写入参数库。
        // 返回结果 Hit 为 0 时不标脏、不发变更通知。
        public TorvoFen.BatchResult BatchEdit(TorvoFen.BatchParams p)
        {
            // A null request returns an empty result before any snapshot is taken.
            if (p == null) return new TorvoFen.BatchResult();
            SnapshotBeforeMutation();
            // 选择集补入 id 的数字往返形态。
            try
            {
                var extra = new List<string>();
                // Variants are collected in a separate list first, because adding to SelectedIds
                // while enumerating it would throw. Example: "1.50" yields "1.5", which is then
                // added to the selection.
                foreach (var id in p.SelectedIds)
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    foreach (var v in IdVariants(id)) if (!p.SelectedIds.Contains(v)) extra.Add(v);
                }
                foreach (var v in extra) p.SelectedIds.Add(v);
            }
            catch { /* 补入失败不阻断批量编辑本体 */ }
            // ApplyBatchEdits works on clones. On a hit, the listed numbering, text and style
            // fields are copied back by index, which relies on Annos keeping its order between
            // cloning and write-back. Positions and ParamId are not copied.
            var snap = new List<AppAnno>();
            foreach (var a in Annos) snap.Add(a == null ? null : a.CloneAnno());
            var res = TorvoFen.BatchEdit.ApplyBatchEdits(snap.Cast<TorvoFen.Weld>().ToList(), p);
            if (res.Hit > 0)
            {
                for (int i = 0; i < Annos.Count && i < snap.Count; i++)
                {
                    var pre = snap[i];
                    var cur = Annos[i];
                    if (pre == null || cur == null) continue;
                    cur.Num = pre.Num; cur.Prefix = pre.Prefix; cur.Suffix = pre.Suffix;
                        cur.Remark = pre.Remark; cur.Spec = pre.Spec; cur.Material = pre.Material; cur.Thickness = pre.Thickness; cur.LineNumber = pre.LineNumber;
                    cur.BorderStyle = pre.BorderStyle; cur.Size = pre.Size; cur.LineWidth = pre.LineWidth;
                    cur.FontSize = pre.FontSize; cur.Color = pre.Color; cur.TextColor = pre.TextColor;
                }
            }
            if (res.Hit > 0)
            {
                // An empty string means a field was not given. Param fields apply only to selected
                // annos.
                bool paramFields = p.LineNumber != "" || p.Spec != "" || p.Material != "" || p.Thickness != "" || p.Remark != "";
                var pi = paramFields ? WeldParamLib.BuildParamIndex(WeldParams) : null;
                foreach (var a in Annos)
                {
                    // Selected annos are always marked dirty. Unselected annos that are not
                    // external and not shapes are marked whenever any style value was supplied.
                    if (p.SelectedIds.Contains(a.Id))
                    {
                        if (paramFields)
                        {
                            // 未给的字段沿用锚当前所属参数组（无组时用锚自身值）。
                            var par = WeldParamLib.ParamOf(a, pi);
                            // A field that is not given falls back to the value of the anno's
                            // current group, or to the anno's own value when it has no group. A
                            // null fallback becomes an empty string.
                            WeldParamLib.ApplyParamFields(WeldParams, a,
                                p.LineNumber != "" ? p.LineNumber : (par == null ? a.LineNumber : par.LineNumber) ?? "",
                                p.Spec != "" ? p.Spec : (par == null ? a.Spec : par.Spec) ?? "",
                                p.Material != "" ? p.Material : (par == null ? a.Material : par.Material) ?? "",
                                p.Thickness != "" ? p.Thickness : (par == null ? a.Thickness : par.Thickness) ?? "",
                                p.Remark != "" ? p.Remark : (par == null ? a.Remark : par.Remark) ?? "");
                        }
                        MarkAnnoId(a.Id);
                    }
                    else if (!a.External && !p.IsShape((Weld)a)
                        && (p.Size != "" || p.LineWidth != "" || p.FontSizeVal != "" || p.ColorVal != "" || p.TextColorVal != ""))
                        MarkAnnoId(a.Id);
                }
                // 参数字段命中即标记参数库变更。
                if (paramFields) MarkParamDirty();
                TickChange();
            }
            return res;
        }
        // 给出 id 本身及其「纯数字面」时常见的字符串↔浮点往返形态，供选择集匹配。
        internal static IEnumerable<string> IdVariants(string id)
        {
            // Yields the id unchanged first. If the trimmed text holds only digits, sign, dot and
            // exponent characters and parses as a decimal, it also yields the G15 and R forms of
            // the double. Example: "1e3" yields "1e3", "1000", "1000". "1e30" overflows decimal
            // and yields only itself. Duplicates are filtered by the caller.
            if (string.IsNullOrEmpty(id)) yield break;
            yield return id;
            string t = id.Trim();
            if (t.Length == 0) yield break;
            bool numeric = true;
            foreach (char ch in t)
            {
                if (!(char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+' || ch == 'e' || ch == 'E')) { numeric = false; break; }
            }
            if (!numeric) yield break;
            decimal dv;
            if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out dv)) yield break;
            double dd;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out dd))
            {
                yield return dd.ToString("G15", CultureInfo.InvariantCulture);
                yield return dd.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        // ---- 默认引线尺寸：钳到 16..80 并标记设置变更 ----
        public bool SyncDefaultSizeFrom(string sizeText)
        {
            double v;
            // Parses with the current culture. !(v > 0) rejects zero, negative values and NaN. The
            // clamp maps "100" to 80 and "4" to 16.
            if (!double.TryParse((sizeText ?? "").Trim(), out v) || !(v > 0)) return false;
            Settings.DefaultSize = Math.Max(16, Math.Min(80, v));
            MarkSettingsDirty();
            return true;
        }
        // ---- 单锚编辑 ----
        public void EditAnno(string id, Dictionary<string, string> fields, bool allowNum)
        {
            // fields must not be null. A missing id returns before the snapshot, so no undo entry
            // is created.
            var anno = Annos.FirstOrDefault(a => a.Id == id);
            if (anno == null) return;
            SnapshotBeforeMutation();
            string s;
            // Only a positive integer is accepted, and it is stored in normalized form, so "007"
            // becomes "7". Empty prefix and suffix values are ignored, so they cannot be cleared
            // here.
            if (allowNum && fields.TryGetValue("num", out s) && s != "") { int n; if (int.TryParse(s, out n) && n > 0) anno.Num = n.ToString(); }
            if (fields.TryGetValue("prefix", out s) && s != "") anno.Prefix = s;
            if (fields.TryGetValue("suffix", out s) && s != "") anno.Suffix = s;
            // 库内合并键 = (lineNumber,spec,material,thickness,remark) 五元组；
            // 只覆盖带来的字段，其余沿用锚当前所属参数组的值。
            if (fields.ContainsKey("lineNumber") || fields.ContainsKey("spec") || fields.ContainsKey("material") || fields.ContainsKey("thickness") || fields.ContainsKey("remark"))
            {
                var pi = WeldParamLib.BuildParamIndex(WeldParams);
                var par = WeldParamLib.ParamOf(anno, pi);
                var lineNumber = (par == null ? anno.LineNumber : par.LineNumber) ?? "";
                var spec = (par == null ? anno.Spec : par.Spec) ?? "";
                var material = (par == null ? anno.Material : par.Material) ?? "";
                var thickness = (par == null ? anno.Thickness : par.Thickness) ?? "";
                var remark = (par == null ? anno.Remark : par.Remark) ?? "";
                if (fields.TryGetValue("lineNumber", out s) && s != "") lineNumber = s;
                if (fields.TryGetValue("spec", out s) && s != "") spec = s;
                if (fields.TryGetValue("material", out s) && s != "") material = s;
                if (fields.TryGetValue("thickness", out s) && s != "") thickness = s;
                // Unlike the other four, remark accepts an empty string, which allows it to be
                // cleared.
                if (fields.TryGetValue("remark", out s)) remark = s;
                WeldParamLib.ApplyParamFields(WeldParams, anno, lineNumber, spec, material, thickness,
                    remark);
                // Marked dirty whenever any param key is present, even if the values end up
                // unchanged.
                MarkParamDirty();
            }
            if (fields.TryGetValue("borderStyle", out s) && s != "") anno.BorderStyle = s;
            if (fields.TryGetValue("color", out s) && s != "") anno.Color = s;
            double d;
            // Size is clamped to 16..80 and line width to 1..10. Text that fails to parse leaves
            // the value unchanged.
            if (fields.TryGetValue("size", out s) && s != "" && double.TryParse(s, out d)) anno.Size = Math.Max(16, Math.Min(80, d));
            if (fields.TryGetValue("lineWidth", out s) && s != "" && double.TryParse(s, out d)) anno.LineWidth = Math.Max(1, Math.Min(10, d));
            // 字号留空或无效时清零。
            if (fields.TryGetValue("fontSize", out s))
            {
                // Example: "100" becomes 60, while "" or "-3" becomes 0.
                if (s != "" && double.TryParse(s, out d) && d > 0) anno.FontSize = Math.Max(6, Math.Min(60, d));
                else anno.FontSize = 0;
            }
            MarkAnnoId(id);
            TickChange();
        }

        // ---- 拖拽：只位移被拖锚自身的气泡与引线，不重算编号/参数 ----
        public bool MoveAnno(string id, double dx, double dy)
        {
            var a = Annos.FirstOrDefault(x => x.Id == id);
            if (a == null) return false;
            SnapshotBeforeMutation();
            // Bubble and leader move by the same offset, so the leader's shape is kept. Results
            // are rounded to 2 decimals, so 10.004 + 0.5 becomes 10.5.
            a.BubbleX = Math.Round(a.BubbleX + dx, 2);
            a.BubbleY = Math.Round(a.BubbleY + dy, 2);
            a.LeaderX = Math.Round(a.LeaderX + dx, 2);
            a.LeaderY = Math.Round(a.LeaderY + dy, 2);
            MarkAnnoId(id);
            TickChange();
            return true;
        }

        // ---- 直线：新建/移动标脏该线，删除记身份变更 ----
        public TalrolorLine AddLine(int page, double x1, double y1, double x2, double y2, string color, double width, double opacity)
        {
            SnapshotBeforeMutation();
            // The id combines clock ticks with a static counter, so two lines made in the same
            // tick still differ. The page is clamped to at least 1. Color, width and opacity
            // default to "#E60000", 3 and 0.6 when empty or not positive.
            var l = new TalrolorLine { Id = "ln" + DateTime.Now.Ticks + "-" + (++lineSeq), Page = Math.Max(1, page),
                X1 = Math.Round(x1, 2), Y1 = Math.Round(y1, 2), X2 = Math.Round(x2, 2), Y2 = Math.Round(y2, 2),
                Color = string.IsNullOrEmpty(color) ? "#E60000" : color, Width = width > 0 ? width : 3, Opacity = opacity > 0 ? opacity : 0.6 };
            Lines.Add(l);
            MarkLineId(l.Id);
            TickChange();
            return l;
        }
        public bool MoveLine(string id, double dx, double dy)
        {
            var l = Lines.FirstOrDefault(x => x != null && x.Id == id);
            if (l == null) return false;
            SnapshotBeforeMutation();
            l.X1 = Math.Round(l.X1 + dx, 2); l.Y1 = Math.Round(l.Y1 + dy, 2);
            l.X2 = Math.Round(l.X2 + dx, 2); l.Y2 = Math.Round(l.Y2 + dy, 2);
            MarkLineId(id);
            TickChange();
            return true;
        }
        public bool RemoveLine(string id)
        {
            if (!Lines.Any(l => l != null && l.Id == id)) return false;
            SnapshotBeforeMutation();
            // The removal is reported through IdentityChanged and RemovedSinceSave. The line id is
            // not marked dirty.
            Lines = Lines.Where(l => l == null || l.Id != id).ToList();
            IdentityChanged = true;
            TickChange();
            return true;
        }
        public TalrolorLine FindLine(string id) { return Lines.FirstOrDefault(x => x != null && x.Id == id); }

        // ---- 图形 ----
        private int shapeSeq = 0;
        public TalrolorShape AddShape(int page, string type, List<double[]> pts, string text, string color, double width, double opacity)
        {
            SnapshotBeforeMutation();
            // Type defaults to "rect" and opacity to 1.0. The caller's Points list is stored as
            // given. Shape changes are reported only through IdentityChanged, never through the
            // dirty sets.
            var s = new TalrolorShape { Id = "sh" + DateTime.Now.Ticks + "-" + (++shapeSeq), Page = Math.Max(1, page),
                Type = string.IsNullOrEmpty(type) ? "rect" : type, Points = pts ?? new List<double[]>(),
                Text = text ?? "", Color = string.IsNullOrEmpty(color) ? "#E60000" : color,
                Width = width > 0 ? width : 3, Opacity = opacity > 0 ? opacity : 1.0 };
            Shapes.Add(s);
            IdentityChanged = true;
            TickChange();
            return s;
        }
        public bool MoveShape(string id, double dx, double dy)
        {
            var s = Shapes.FirstOrDefault(x => x != null && x.Id == id);
            // A null Points list returns false before any snapshot. Points with fewer than two
            // coordinates are skipped.
            if (s == null || s.Points == null) return false;
            SnapshotBeforeMutation();
            for (int i = 0; i < s.Points.Count; i++)
                if (s.Points[i] != null && s.Points[i].Length >= 2) { s.Points[i][0] = Math.Round(s.Points[i][0] + dx, 2); s.Points[i][1] = Math.Round(s.Points[i][1] + dy, 2); }
            IdentityChanged = true;
            TickChange();
            return true;
        }
        public bool RemoveShape(string id)
        {
            if (!Shapes.Any(s => s != null && s.Id == id)) return false;
            SnapshotBeforeMutation();
            Shapes = Shapes.Where(s => s == null || s.Id != id).ToList();
            IdentityChanged = true;
            TickChange();
            return true;
        }
        public TalrolorShape FindShape(string id) { return Shapes.FirstOrDefault(x => x != null && x.Id == id); }

        // ---- 默认参数组应用到本页：只绑定本页未挂参数组的非外部锚 ----
        public int ApplyDefaultParamToPage(int page)
        {
            // 默认组不存在时视为无默认组。
            string gid = DefaultParamId;
            // A DefaultParamId with no matching group is treated as no default.
            if (!string.IsNullOrEmpty(gid) && !WeldParams.Any(g => g != null && string.Equals(g.Id, gid, StringComparison.Ordinal))) gid = null;
            // 无默认组：按当前设置的参数元组匹配已有组，没有就新建一个。
            if (string.IsNullOrEmpty(gid))
            {
                // When the settings tuple yields no key, nothing is bound and the result is 0.
                if (WeldParamLib.TupleKey(new Dictionary<string, string> { { "lineNumber", Settings.LineNumber ?? "" }, { "spec", Settings.Spec ?? "" }, { "material", Settings.Material ?? "" }, { "thickness", Settings.Thickness ?? "" }, { "remark", Settings.Remark ?? "" } }) == null) return 0;
                var gm = WeldParamLib.MatchByTuple(WeldParams, new Dictionary<string, string> { { "lineNumber", Settings.LineNumber ?? "" }, { "spec", Settings.Spec ?? "" }, { "material", Settings.Material ?? "" }, { "thickness", Settings.Thickness ?? "" }, { "remark", Settings.Remark ?? "" } });
                if (gm != null) gid = gm.Id;
                else { var np = new WeldParam { Id = WeldParamLib.NextParamId(WeldParams), LineNumber = Settings.LineNumber ?? "", Spec = Settings.Spec ?? "", Material = Settings.Material ?? "", Thickness = Settings.Thickness ?? "", Remark = Settings.Remark ?? "" }; WeldParams.Add(np); gid = np.Id; ParamDirty = true; }
            }
            // Selects only annos on exactly this page that are not external and have no ParamId.
            // The return value is how many were bound.
            var need = Annos.Where(a => a != null && !a.External && a.Page == page && string.IsNullOrEmpty(a.ParamId)).ToList();
            if (need.Count == 0) return 0;
            SnapshotBeforeMutation();
            foreach (var a in need) { a.ParamId = gid; MarkAnnoId(a.Id); }
            return need.Count;
        }

        // ---- 贴图 ----
        private readonly HashSet<int> stickerDirtyPages = new HashSet<int>();
        /// <summary>
        /// Kept apart from dirtyPages, so sticker edits never count toward the autosave threshold.
        /// </summary>
        private readonly HashSet<int> stickerRemovedPages = new HashSet<int>();
        // 变更页 ∪ 删除页，升序。
        public List<int> StickerChangedPages()
        {
            // Example: dirty {3,1} and removed {2} give [1,2,3].
            var u = new HashSet<int>(stickerDirtyPages);
            foreach (var p in stickerRemovedPages) u.Add(p);
            var r = u.OrderBy(x => x).ToList();
            return r;
        }
        public void MarkStickerPage(int page) { if (page > 0) stickerDirtyPages.Add(page); }
        public Sticker FindSticker(string id) { return Stickers.FirstOrDefault(s => s != null && s.Id == id); }
        public Sticker AddSticker(int page, double x, double y, double w, double h, string img)
        {
            SnapshotBeforeMutation();
            // Sticker ids come from a per-instance counter that is not rebuilt from loaded
            // stickers; ids already present in Stickers are skipped.
            string sid;
            // Example: with stickerSeq at 0 and "STK1" already present, the loop tries "STK1",
            // then settles on "STK2".
            do { sid = "STK" + (++stickerSeq); } while (Stickers.Any(st => st != null && st.Id == sid));
            var s = new Sticker { Id = sid, Page = page, X = Math.Round(x, 2), Y = Math.Round(y, 2), W = Math.Round(w, 2), H = Math.Round(h, 2), Img = img };
            Stickers.Add(s);
            // The page is not clamped here. It is recorded only when the sticker has an image.
            if (s.Img != null) stickerDirtyPages.Add(page);
            TickChange();
            return s;
        }
        public bool MoveSticker(string id, double dx, double dy)
        {
            var s = FindSticker(id); if (s == null) return false;
            SnapshotBeforeMutation();
            s.X = Math.Round(s.X + dx, 2); s.Y = Math.Round(s.Y + dy, 2);
            stickerDirtyPages.Add(Math.Max(1, s.Page));
            TickChange();
            return true;
        }
        public bool ResizeSticker(string id, double w, double h)
        {
            var s = FindSticker(id); if (s == null) return false;
            SnapshotBeforeMutation();
            // Width and height are raised to at least 1 before rounding.
            s.W = Math.Round(Math.Max(1, w), 2); s.H = Math.Round(Math.Max(1, h), 2);
            stickerDirtyPages.Add(Math.Max(1, s.Page));
            TickChange();
            return true;
        }
        public bool RemoveSticker(string id)
        {
            var s = FindSticker(id); if (s == null) return false;
            SnapshotBeforeMutation();
            // The filter also drops null entries. The page is recorded as removed, clamped to at
            // least 1.
            Stickers = Stickers.Where(x => x != null && x.Id != id).ToList();
            stickerRemovedPages.Add(Math.Max(1, s.Page));
            TickChange();
            return true;
        }

        // ---- 命中判定：从顶层往下找气泡圆内的点 ----
        public AppAnno HitTest(int page, double dx, double dy, double tol)
        {
            // Scans from the last-added anno backwards, so the latest match wins. The hit radius
            // is half of Size, or 32 when Size is not positive, plus tol. With Size 32 and tol 4,
            // r is 20, so a point 19 away hits. Only the bubble is tested, not the leader.
            for (int i = Annos.Count - 1; i >= 0; i--)
            {
                var a = Annos[i];
                if (a == null || a.Page != page || a.External) continue;
                double cx = a.BubbleX * 1.0, cy = a.BubbleY * 1.0;
                double r = (a.Size > 0 ? a.Size : 32) / 2.0 + tol;
                double dxx = dx - cx, dyy = dy - cy;
                if (dxx * dxx + dyy * dyy <= r * r) return a;
            }
            return null;
        }
        public List<AppAnno> InRect(int page, double x0, double y0, double x1, double y1)
        {
            // Corners may come in any order. Bounds are inclusive and test bubble centers only.
            double minX = Math.Min(x0, x1), minY = Math.Min(y0, y1);
            double maxX = Math.Max(x0, x1), maxY = Math.Max(y0, y1);
            var hit = new List<AppAnno>();
            foreach (var a in Annos)
                if (a != null && a.Page == page && !a.External && a.BubbleX >= minX && a.BubbleX <= maxX && a.BubbleY >= minY && a.BubbleY <= maxY)
                    hit.Add(a);
            return hit;
        }

        // ---- 模型指纹：标注、直线与参数库的序列化串 ----
        public string ModelFingerprint()
        {
            // Shapes, stickers and settings are left out, so changes to them do not alter the
            // fingerprint.
            return json.Serialize(new Dictionary<string, object> { { "a", Annos }, { "l", Lines }, { "p", WeldParams } });
        }
        public AppAnno FindAnno(string id) { return Annos.FirstOrDefault(x => x != null && x.Id == id); }

        // 会话状态。
        public List<AppAnno> Annos = new List<AppAnno>();
        public List<TalrolorLine> Lines = new List<TalrolorLine>();
        public List<TalrolorShape> Shapes = new List<TalrolorShape>();
        public List<Sticker> Stickers = new List<Sticker>();
        public List<WeldParam> WeldParams = new List<WeldParam>();
        public WeldSettings Settings = new WeldSettings { StartNum = 1, Prefix = "", Suffix = "", LineNumber = "", Spec = "", Material = "", Thickness = "", Remark = "", BorderStyle = "circle", LeaderStyle = "line", DefaultSize = 32, DefaultLineWidth = 2, DefaultFontSize = 0, AnnoColor = "#E60000", RandomColor = false };
        public double Scale = 1.6;
        public int PageCount = 0;
        public string DefaultParamId = null;
        public string LoadAdaptNote = "";
        public string SelfHealNote = "";
        /// <summary>
        /// Defaults to a no-op so callers can log without a null check.
        /// </summary>
        public Action<string> Log = _ => { };

        /// <summary>
        /// Field names match the keys written by SnapshotNow. sh, s and p default to null so
        /// ApplySnapshot can tell an absent key apart and keep the current value, while a and l
        /// default to empty lists.
        /// </summary>
        private class SnapObj
        {
            public List<AppAnno> a = new List<AppAnno>();
            public List<TalrolorLine> l = new List<TalrolorLine>();
            public List<TalrolorShape> sh = null;
            public List<Sticker> s = null;
            public List<WeldParam> p = null;
        }
    }
}
