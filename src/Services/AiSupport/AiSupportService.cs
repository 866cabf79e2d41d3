/*
 * Sends questions and escalation requests to a backend over HTTP, and builds a plain-text snapshot
 * of the open project. AskAsync and EscalateQuestionAsync both start from the JSON object that
 * TryBuildLicensePayload returns and add their own fields to it. They POST it through one shared
 * HttpClient and turn the JSON reply into a result object rather than throwing. Only AskAsync
 * sends the static session id, which ResetSession replaces. BuildProjectSnapshot reads the view
 * model, the block catalog and the project constants, and uses IsNearGrid and FormatNum to print
 * measurements and flag those off the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using DaltaZo.Views;

namespace DaltaZo.Services.AiSupport
{
    public static class AiSupportService
    {
        /// <summary>
        /// Static initializers run in textual order, so BaseBackendUrl must stay above the two
        /// endpoint fields that are built by appending to it.
        /// </summary>
        private static readonly string BaseBackendUrl = JjwGlass.HuXuDuan();
        private static readonly string AiEndpoint = BaseBackendUrl + JjwGlass.Shu_5();
        private static readonly string EscalateEndpoint = BaseBackendUrl + JjwGlass.Shu_6();
        /// <summary>
        /// Shared by every AskAsync call until ResetSession swaps it, so all questions asked in
        /// between carry the same id.
        /// </summary>
        private static string _aiSessionId = CreateSessionId();
        /// <summary>
        /// One client serves both endpoints, so its default headers and timeout apply to every
        /// request this class makes.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        public static bool IsModuleEnabled => true;

        private static string CreateSessionId()
        {
            // Keeps only the first 16 characters of the formatted GUID, so the id has a fixed
            // length.
            return Guid.NewGuid().ToString(K.WenZi()).Substring(0, 16);
        }

        public static void ResetSession()
        {
            _aiSessionId = CreateSessionId();
        }

        private static HttpClient CreateHttpClient()
        {
            // When these 50 seconds run out, HttpClient throws an OperationCanceledException even
            // though the caller's token was not cancelled. AskAsync's filtered catch relies on
            // that difference.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(50) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(Xx_0.Du_2() + UpdateCheckService.GetCurrentVersionString());
            // Marks every request no-cache and no-store, so intermediaries are asked not to serve
            // or keep stored answers.
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            return client;
        }

        /// <summary>
        /// On success, payload holds the Ce_0.OmXl() value and the parsed JSON of the file at
        /// Ce_0.LicenseFilePath. On failure, licenseError says why and callers return it without
        /// sending anything.
        /// </summary>
        private static bool TryBuildLicensePayload(out JsonObject payload, out string licenseError)
        {
            payload = new JsonObject
            {
                [Xx_0.Du_1()] = Ce_0.OmXl()
            };
            licenseError = string.Empty;

            // Both checks must pass. If FaHuXu returns true but the file is missing, control falls
            // through to the error at the bottom using whatever message FaHuXu reported.
            if (Ce_0.FaHuXu(out string readLicenseError) && File.Exists(Ce_0.LicenseFilePath))
            {
                try
                {
                    // Read and parse errors land in the catch below. A file holding only the JSON
                    // literal null parses to null and also falls through to the generic error.
                    var licenseNode = JsonNode.Parse(File.ReadAllText(Ce_0.LicenseFilePath, Encoding.UTF8));
                    if (licenseNode != null)
                    {
                        payload[Xx_0.Tu_3()] = licenseNode;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    licenseError = JjwGlass.YuanZong() + ex.Message;
                    return false;
                }
            }

            // A blank message from FaHuXu gets the fixed TuiZhu text. Otherwise its message is
            // appended after the ZhuMu_1 prefix.
            licenseError = string.IsNullOrWhiteSpace(readLicenseError)
                ? JjwGlass.TuiZhu()
                : JjwGlass.ZhuMu_1() + readLicenseError;
            return false;
        }

        /// <summary>
        /// Never throws for network, parse or backend failures. Each one becomes an AiAskResult
        /// with IsSuccess false and an ErrorMessage.
        /// </summary>
        public static async Task<AiAskResult> AskAsync(
            string question,
            string projectContext,
            CancellationToken cancellationToken = default)
        {
            if (!IsModuleEnabled)
                return new AiAskResult { IsSuccess = false, ErrorMessage = JjwGlass.VongBi() };

            if (!TryBuildLicensePayload(out JsonObject payload, out string licenseError))
                return new AiAskResult { IsSuccess = false, ErrorMessage = licenseError };

            // A null question is sent as an empty string, and surrounding whitespace is trimmed
            // off.
            payload[JjwGlass.Chou_13()] = question?.Trim() ?? string.Empty;
            payload[JjwGlass.ChouQiu()] = _aiSessionId;
            payload[JjwGlass.Xuan_5()] = UpdateCheckService.GetCurrentVersionString();
            payload[JjwGlass.CeSong()] = projectContext ?? string.Empty;

            try
            {
                using var content = new StringContent(
                    payload.ToJsonString(),
                    Encoding.UTF8,
                    JjwGlass.SongXiao());
                using var response = await HttpClient.PostAsync(AiEndpoint, content, cancellationToken).ConfigureAwait(false);
                // The HTTP status is never checked on its own. The body is parsed whatever the
                // status, and non-JSON text makes Parse throw into the general catch.
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Success needs the flag property to be the JSON literal true. A missing flag, a
                // false, or a string "true" all count as failure.
                if (!(root.TryGetProperty(JjwGlass.Zhan(), out var okElement) && okElement.ValueKind == JsonValueKind.True))
                {
                    // Prefers the backend's own error string. Without one, the message embeds the
                    // numeric status, e.g. a 503 reply gives Zhi() + 503 + JjoKuJ_1().
                    string backendError = root.TryGetProperty(JjwGlass.YunAo(), out var errElement) && errElement.ValueKind == JsonValueKind.String
                        ? errElement.GetString() ?? JjwGlass.LouSi()
                        : JjwGlass.Zhi() + (int)response.StatusCode + JjwGlass.JjoKuJ_1();
                    return new AiAskResult { IsSuccess = false, ErrorMessage = backendError };
                }

                string reply = root.TryGetProperty(JjwGlass.JiaQi(), out var replyElement) && replyElement.ValueKind == JsonValueKind.String
                    ? replyElement.GetString() ?? string.Empty
                    : string.Empty;

                // Kept nullable so that a missing or blank target can be turned into null below,
                // instead of an empty string.
                string? highlightTarget = root.TryGetProperty(JjwGlass.Shang(), out var highlightElement) && highlightElement.ValueKind == JsonValueKind.String
                    ? highlightElement.GetString()
                    : null;

                bool needsHumanSupport = root.TryGetProperty(JjwGlass.MeiQi(), out var humanElement) && humanElement.ValueKind == JsonValueKind.True;

                // -1 means no count was given, or the value did not fit an Int32 (a fraction or an
                // out-of-range number).
                int remainingToday = -1;
                if (root.TryGetProperty(JjwGlass.Xu_0(), out var remainingElement) && remainingElement.TryGetInt32(out int remainingValue))
                    remainingToday = remainingValue;

                AiQuickActionInfo? quickAction = null;
                if (root.TryGetProperty(JjwGlass.MiGu(), out var actionElement) && actionElement.ValueKind == JsonValueKind.Object)
                {
                    string buttonText = actionElement.TryGetProperty(JjwGlass.Ge(), out var textElement) && textElement.ValueKind == JsonValueKind.String
                        ? textElement.GetString() ?? string.Empty
                        : string.Empty;
                    string actionType = actionElement.TryGetProperty(JjwGlass.Zhi_0(), out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                        ? typeElement.GetString() ?? string.Empty
                        : string.Empty;
                    string targetId = actionElement.TryGetProperty(JjwGlass.Xing(), out var targetElement) && targetElement.ValueKind == JsonValueKind.String
                        ? targetElement.GetString() ?? string.Empty
                        : string.Empty;

                    // A quick action is produced only when both the button text and the action
                    // type are non-blank. TargetId may still be empty.
                    if (!string.IsNullOrWhiteSpace(buttonText) && !string.IsNullOrWhiteSpace(actionType))
                    {
                        quickAction = new AiQuickActionInfo
                        {
                            ButtonText = buttonText,
                            ActionType = actionType,
                            TargetId = targetId
                        };
                    }
                }

                return new AiAskResult
                {
                    IsSuccess = true,
                    Reply = reply,
                    HighlightTarget = string.IsNullOrWhiteSpace(highlightTarget) ? null : highlightTarget!.Trim(),
                    QuickAction = quickAction,
                    NeedsHumanSupport = needsHumanSupport,
                    RemainingToday = remainingToday
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new AiAskResult { IsSuccess = false, ErrorMessage = JjwGlass.YanFuKui() };
            }
            catch (HttpRequestException)
            {
                // Covers connection and transport failures, returning a fixed message with no
                // exception detail.
                return new AiAskResult { IsSuccess = false, ErrorMessage = JjwGlass.GuiJie_0() };
            }
            catch (Exception ex)
            {
                return new AiAskResult { IsSuccess = false, ErrorMessage = JjwGlass.Yue_3() + ex.Message };
            }
        }

        /// <summary>
        /// Follows the same build, POST and parse path as AskAsync but sends no session id. Every
        /// exception, timeouts included, ends in the single catch below.
        /// </summary>
        public static async Task<AiEscalateResult> EscalateQuestionAsync(
            string question,
            string contact,
            string lastAiReply,
            string projectContext,
            CancellationToken cancellationToken = default)
        {
            if (!TryBuildLicensePayload(out JsonObject payload, out string licenseError))
                return new AiEscalateResult { IsSuccess = false, ErrorMessage = licenseError };

            payload[JjwGlass.Chou_13()] = question?.Trim() ?? string.Empty;
            // Contact and question are trimmed, while lastAiReply and projectContext are sent
            // exactly as given, with null turned into an empty string.
            payload[JjwGlass.Shi_26()] = contact?.Trim() ?? string.Empty;
            payload[JjwGlass.ZhiXuan()] = lastAiReply ?? string.Empty;
            payload[JjwGlass.CeSong()] = projectContext ?? string.Empty;
            payload[JjwGlass.Xuan_5()] = UpdateCheckService.GetCurrentVersionString();

            try
            {
                using var content = new StringContent(
                    payload.ToJsonString(),
                    Encoding.UTF8,
                    JjwGlass.SongXiao());
                using var response = await HttpClient.PostAsync(EscalateEndpoint, content, cancellationToken).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (!(root.TryGetProperty(JjwGlass.Zhan(), out var okElement) && okElement.ValueKind == JsonValueKind.True))
                {
                    // Unlike AskAsync, the fallback error here does not include the HTTP status
                    // code.
                    string backendError = root.TryGetProperty(JjwGlass.YunAo(), out var errElement) && errElement.ValueKind == JsonValueKind.String
                        ? errElement.GetString() ?? JjwGlass.MeiFei()
                        : JjwGlass.QuLian_0();
                    return new AiEscalateResult { IsSuccess = false, ErrorMessage = backendError };
                }

                // Success always yields a non-null Message. When the backend sends none, the
                // QuLian text is used instead.
                string message = root.TryGetProperty(JjwGlass.XuanZong_20(), out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString() ?? JjwGlass.QuLian()
                    : JjwGlass.QuLian();

                return new AiEscalateResult
                {
                    IsSuccess = true,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                return new AiEscalateResult { IsSuccess = false, ErrorMessage = JjwGlass.XuanPu() + ex.Message };
            }
        }

        /// <summary>
        /// Returns an empty string when there is no view model or project. Any exception thrown
        /// while the snapshot is being built is returned as text prefixed by YuanTen, never thrown.
        /// </summary>
        public static string BuildProjectSnapshot(MainViewModel vm)
        {
            if (vm == null || vm.CurrentProject == null)
                return string.Empty;

            try
            {
                var sb = new StringBuilder(2048);
                var project = vm.CurrentProject;
                // A grid step that is zero or negative is replaced by 100, so the grid checks
                // below never divide by a non-positive step.
                double grid = ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : 100d;
                // Picks the mode from the concrete type of the current view. Any other view falls
                // back to the Is3DMode flag.
                string viewMode = vm.CurrentView switch
                {
                    Plan2DView => JjwGlass.Qu_14(),
                    View3DView => JjwGlass.LongGe(),
                    DrawingStudioView => JjwGlass.Tou(),
                    WarehouseView => JjwGlass.TuiJiao(),
                    _ => vm.Is3DMode ? JjwGlass.LongGe() : JjwGlass.Qu_14()
                };

                sb.AppendLine(JjwGlass.KaiDing() + viewMode + JjwGlass.BingLun() + project.ProjectName);
                sb.AppendLine(JjwGlass.JuBi() + (vm.IsAutoRebuild ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()) + JjwGlass.TiKuang_2() + JjwGlass.XunJia() + (vm.IsReverseLayoutSelected ? JjwGlass.ZhiTie() : JjwGlass.Kou()) + JjwGlass.TiKuang_2() + JjwGlass.ChouSuo() + vm.OptimizerMessage);
                sb.AppendLine(JjwGlass.ZhiSuo() + grid.ToString(JjwGlass.Qiu()) + JjwGlass.Si_24() + ProjectConstants.CourseHeight.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangChou() + JjwGlass.TuNa() + ProjectConstants.MinCutLength.ToString(JjwGlass.Qiu()) + JjwGlass.WaJie() + ProjectConstants.MinimumSeamOverlap.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangChou() + JjwGlass.Sai_24() + ProjectConstants.RalmebexMinimumSeamOverlap.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangNi() + ProjectConstants.LintelSupportOverlap.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangChou() + JjwGlass.WaiBing() + AngledCornerSettings.MegaBlockJointMode);
                sb.AppendLine(JjwGlass.RuBing() + (ProjectConstants.AllowLayoutOverWideOpenings ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()) + JjwGlass.TiKuang_2() + JjwGlass.Han() + (ProjectConstants.AllowDoubleFlatOffcuts ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()) + JjwGlass.TiKuang_2() + JjwGlass.ShiChe() + (ProjectConstants.AllowLocklessOffcutPairing ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()) + JjwGlass.TiKuang_2() + JjwGlass.Ni() + (ProjectConstants.EliminateOffcutRemnants ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()) + JjwGlass.TiKuang_2() + JjwGlass.FaJie() + (ProjectConstants.MiterTopRowUBlocksWhenNoCornerU ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()));

                var enabledCatalog = BlockCatalogService.Instance.Items.Where(x => x.IsEnabled).ToList();
                // DefaultIfEmpty(0) keeps Max from throwing when no enabled reinforced lintel
                // exists for a system, so 0 reads as none available.
                double maxNormalLintelLength = enabledCatalog
                    .Where(x => x.BlockSystem == WallBlockSystem.Normal && x.IsReinforcedLintel)
                    .Select(x => x.Length)
                    .DefaultIfEmpty(0)
                    .Max();
                double maxRalmebexLintelLength = enabledCatalog
                    .Where(x => x.BlockSystem == WallBlockSystem.Ralmebex && x.IsReinforcedLintel)
                    .Select(x => x.Length)
                    .DefaultIfEmpty(0)
                    .Max();
                // A U block counts as small when its width is within 1.0 of 300, and as large when
                // within 1.0 of 400. Small L shapes are excluded from both.
                bool hasNormalSmallU = enabledCatalog.Any(x => x.BlockSystem == WallBlockSystem.Normal && x.Role == BlockRole.UShapeBelt && x.Shape != BlockShape.LShapeSmall && Math.Abs(x.Width - 300) < 1.0);
                bool hasNormalLargeU = enabledCatalog.Any(x => x.BlockSystem == WallBlockSystem.Normal && x.Role == BlockRole.UShapeBelt && x.Shape != BlockShape.LShapeSmall && Math.Abs(x.Width - 400) < 1.0);

                sb.AppendLine(JjwGlass.BuTampal() + enabledCatalog.Count + JjwGlass.ZaiEsun() + BlockCatalogService.Instance.Items.Count + JjwGlass.TampalQie() + JjwGlass.ChouXing() + maxNormalLintelLength.ToString(JjwGlass.Qiu()) + JjwGlass.MeiWang() + maxRalmebexLintelLength.ToString(JjwGlass.Qiu()) + JjwGlass.TampalUTuo() + (hasNormalSmallU ? JjwGlass.KanQiu() : JjwGlass.Lu()) + JjwGlass.JueEsun() + (hasNormalLargeU ? JjwGlass.KanQiu() : JjwGlass.Lu()));

                if (vm.WarehouseVM != null)
                {
                    // This usage line is written only when a warehouse view model exists.
                    sb.AppendLine(JjwGlass.ZhiBu() + vm.WarehouseVM.StatUserUsed + JjwGlass.TiKuang_2() + JjwGlass.BuZhi() + vm.WarehouseVM.StatDynamicReused + JjwGlass.TiKuang_2() + JjwGlass.BuTie() + vm.WarehouseVM.StatScrapped);
                }

                if (vm.SelectedItem != null)
                {
                    string selected = vm.SelectedItem switch
                    {
                        LineModel line => JjwGlass.ZhuaZhen() + (string.IsNullOrEmpty(line.Mark) ? JjwGlass.HunJue() : line.Mark) + JjwGlass.HuYin() + line.BlockSystem + JjwGlass.Die() + line.Thickness.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuanBu() + line.WallSpanLength.ToString(JjwGlass.MeiCheng()) + JjwGlass.BuMian() + line.CourseCount + JjwGlass.CaMian(),
                        OpeningModel opening => JjwGlass.ZhuRuo() + opening.TypeName + JjwGlass.HunJin() + opening.Width.ToString(JjwGlass.MeiCheng()) + JjwGlass.HunCuo() + opening.Height.ToString(JjwGlass.MeiCheng()) + JjwGlass.GongNan() + opening.Elevation.ToString(JjwGlass.MeiCheng()) + JjwGlass.ZhuanWei() + opening.DistanceFromStart.ToString(JjwGlass.MeiCheng()) + JjwGlass.Zao(),
                        BlockModel block => JjwGlass.ZhuanKan() + block.DisplayName + JjwGlass.HunDie() + (block.CourseIndex + 1) + JjwGlass.DeGai() + block.Length.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangCou() + block.FactoryLength.ToString(JjwGlass.Qiu()) + JjwGlass.ZhuangNiWan() + (block.IsLocked ? JjwGlass.Shi() : JjwGlass.Fou()) + JjwGlass.CaMian(),
                        ContourModel contour => JjwGlass.LuoMing() + contour.Name + JjwGlass.ZhuanFan() + contour.ContourType + JjwGlass.ZhuangBi() + (contour.IsClosed ? JjwGlass.Shi() : JjwGlass.Fou()) + JjwGlass.ZhuangJu() + contour.Lines.Count + JjwGlass.CaMian(),
                        PlaneModel plane => JjwGlass.SongChai() + plane.DisplayTitle + JjwGlass.MeiWen() + plane.ElevationZ.ToString(JjwGlass.Qiu()) + JjwGlass.Zao(),
                        _ => vm.SelectedItem.GetType().Name
                    };

                    sb.AppendLine(JjwGlass.ZhiSong() + selected);
                }

                if (project.Planes != null && project.Planes.Count > 0)
                {
                    var activePlaneTitle = vm.ActivePlane?.DisplayTitle ?? JjwGlass.WeiKui();
                    sb.AppendLine(JjwGlass.UBi() + project.Planes.Count + JjwGlass.TuTuo() + activePlaneTitle + JjwGlass.CaMian());
                    // At most 8 planes are listed, though the line above reports the full count.
                    foreach (var plane in project.Planes.Take(8))
                    {
                        sb.AppendLine(JjwGlass.Ge_24() + plane.DisplayTitle + JjwGlass.ZiYi() + plane.RelationMode + JjwGlass.ZiMa() + plane.ElevationZ.ToString(JjwGlass.Qiu()) + JjwGlass.Xuan_17() + (plane.UseRalmebexLevelingCourse ? JjwGlass.ZhuanWei_0() : JjwGlass.Zun()));
                    }
                }

                // Collects lines from contours first and then from project.Lines, keyed by Id. A
                // duplicate Id keeps the first line seen and drops the later one.
                var lineMap = new Dictionary<Guid, LineModel>();
                if (project.Contours != null)
                {
                    foreach (var contour in project.Contours)
                    {
                        if (contour?.Lines != null)
                        {
                            foreach (var line in contour.Lines)
                            {
                                if (line != null && !lineMap.ContainsKey(line.Id))
                                    lineMap[line.Id] = line;
                            }
                        }
                    }
                }

                if (project.Lines != null)
                {
                    foreach (var line in project.Lines)
                    {
                        if (line != null && !lineMap.ContainsKey(line.Id))
                            lineMap[line.Id] = line;
                    }
                }

                // The count printed here is the number of distinct line Ids. Only the first 35 of
                // them are detailed below.
                sb.AppendLine(JjwGlass.BuJin() + lineMap.Count + JjwGlass.ChouNing() + (project.Blocks?.Count ?? 0));
                foreach (var line in lineMap.Values.Take(35))
                {
                    string mark = string.IsNullOrWhiteSpace(line.Mark) ? JjwGlass.Du() : line.Mark;
                    string wallType = line.IsBalconyRailing ? JjwGlass.Ri() : line.BlockSystem == WallBlockSystem.Ralmebex ? JjwGlass.Fei_1() : JjwGlass.LuoYao();
                    double span = line.WallSpanLength;
                    // Arcs are never flagged. A straight wall gets the flag only when its span is
                    // not within 0.5 of a grid multiple.
                    string gridFlag = IsNearGrid(span, grid) || line.IsArc ? string.Empty : JjwGlass.ZhongZhi_0() + grid.ToString(JjwGlass.Qiu()) + JjwGlass.JzhnPao();
                    string arcFlag = line.IsArc
                        ? JjwGlass.TuiBao() + line.ArcSagitta.ToString(JjwGlass.Qiu()) + JjwGlass.Zao()
                        : string.Empty;
                    sb.AppendLine(JjwGlass.Tou_1() + mark + JjwGlass.WanZhao() + wallType + JjwGlass.MeiTui() + line.Thickness.ToString(JjwGlass.Qiu()) + JjwGlass.BenPai() + FormatNum(span) + JjwGlass.JiuPiao() + arcFlag + gridFlag + JjwGlass.TiKuang_2() + JjwGlass.WaMa() + line.CourseCount + JjwGlass.ZhuangMei() + line.Height.ToString(JjwGlass.Qiu()) + JjwGlass.JiuPiao());

                    if (line.Openings != null && line.Openings.Count > 0)
                    {
                        // Up to 8 openings per line. Each one collects a flag for an off-grid
                        // start offset and/or an off-grid width.
                        foreach (var op in line.Openings.Take(8))
                        {
                            var offsets = new List<string>();
                            if (!IsNearGrid(op.DistanceFromStart, grid))
                                offsets.Add(JjwGlass.ZhuanPao() + grid.ToString(JjwGlass.Qiu()) + JjwGlass.JiuPiao());
                            if (!IsNearGrid(op.Width, grid))
                                offsets.Add(JjwGlass.WaMeng() + grid.ToString(JjwGlass.Qiu()) + JjwGlass.JiuPiao());
                            // The flag text stays empty when both values sit on the grid.
                            string opFlag = offsets.Count > 0 ? JjwGlass.WanZhao() + string.Join(JjwGlass.TiKuang_2(), offsets) + JjwGlass.Tou_2() : string.Empty;

                            sb.AppendLine(JjwGlass.ZhuWeng() + op.TypeName + JjwGlass.BuNing() + FormatNum(op.Width) + JjwGlass.HunCuo() + FormatNum(op.Height) + JjwGlass.ZhuangChou() + JjwGlass.GongNan_0() + FormatNum(op.Elevation) + JjwGlass.ZhuanWei_2() + FormatNum(op.DistanceFromStart) + JjwGlass.JiuPiao() + opFlag);
                        }
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return JjwGlass.YuanTen() + ex.Message;
            }
        }

        /// <summary>
        /// Decides whether value lies within 0.5 of a multiple of grid. With grid 100, 1249.7
        /// leaves a remainder of 49.7 and is off grid, while 1299.6 leaves 99.6, which is within
        /// 0.5 of 100 and so counts as on grid.
        /// </summary>
        private static bool IsNearGrid(double value, double grid)
        {
            // A grid of 0.1 or less is treated as no grid, so every value passes.
            if (grid <= 0.1)
                return true;

            // Math.Abs handles negative inputs: -200.3 % 100 is -0.3, giving 0.3, which counts as
            // on grid. A NaN value fails both comparisons and is reported as off grid.
            double remainder = Math.Abs(value % grid);
            return remainder < 0.5 || Math.Abs(remainder - grid) < 0.5;
        }

        private static string FormatNum(double value)
        {
            // Values within 0.05 of a whole number print as that whole number: 2999.97 prints as
            // 3000, but 2999.9 is 0.1 away and uses the second format.
            if (Math.Abs(value - Math.Round(value)) < 0.05)
                return Math.Round(value).ToString(JjwGlass.Qiu(), System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString(JjwGlass.BenPai_0(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
