/*
 * Routes AI quick actions to settings dialogs, view switches or a wall lookup. It also handles the
 * arc-wall edit commands and reacts to line and opening property changes by recalculating plane
 * elevations. Quick actions are dispatched first by action type and then by target id. Arc edits
 * follow a fixed sequence: undo snapshot, change, plan redraw, elevation recalculation, contour
 * sync and modified flag. The two change handlers read the ignore flags declared here and do their
 * recalculation inside RunPreservingSelection.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.AiSupport;
using DaltaZo.Views;
using HelixToolkit.Wpf;
using DaltaZo.Constants;
using System.Windows.Media.Media3D;

namespace DaltaZo.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [ObservableProperty] private bool ckz;
        [ObservableProperty] private bool cla;
        
        private OpeningType clc;

        /// <summary>
        /// While true, RecalculateAfterOpeningChange returns before recalculating anything.
        /// </summary>
        private bool _ignoreOpeningPropertyChanges = false;
        private string clg;
        private PlaneModel clh;
        private PlaneModel cli;
        private LineModel clj;
        private ContourModel clk;
        private OpeningModel cll;
        private INotifyPropertyChanged clm;

        /// <summary>
        /// Read by both change handlers; while true, neither line nor opening edits lead to a
        /// recalculation.
        /// </summary>
        private bool _ignoreSelectionPropertyChanges = false;
        private int cma = 0;
        private LineModel cmc;
        private bool cme;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WindowTitle))]
        private bool cmg;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPlaneBarVisible))]
        private object cml;

        [ObservableProperty] private bool cmm;
        
        [ObservableProperty] private object cmp;
        private object cmq;

        [ObservableProperty] private bool cmr;

        [ObservableProperty] private bool cmt;
        [ObservableProperty] private bool cmu;
        [ObservableProperty] private bool cmv;
        [ObservableProperty] private bool cmw;
        [ObservableProperty] private bool cmx;
        [ObservableProperty] private bool cmy;
        [ObservableProperty] private bool cmz;
        [ObservableProperty] private bool cna;
        [ObservableProperty] private bool cnb;
        [ObservableProperty] private bool cnc;
        [ObservableProperty] private bool cnd;
        [ObservableProperty] private bool cne;
        [ObservableProperty] private bool cnf;
        [ObservableProperty] private bool cng;

        [ObservableProperty] private bool cni;
        [ObservableProperty] private bool cnj;
        [ObservableProperty] private bool cnk;
        [ObservableProperty] private bool cnl;
        [ObservableProperty] private bool cnm;
        [ObservableProperty] private bool cnn;
        private Action<object> cno;

        private bool _isRefreshingInsertCatalog = false;
        
        [ObservableProperty] private bool cnv;
        [ObservableProperty] private bool cnw;
        [ObservableProperty] private bool cnx;
        [ObservableProperty] private bool cny;
        /// <summary>
        /// Read from the service on every access rather than stored in a field.
        /// </summary>
        public bool IsAiModuleEnabled => AiSupportService.IsModuleEnabled;
        [ObservableProperty] private bool coe;
        private bool _insertIsCornerCut;
        private bool coo;
        private bool cop;
        private WallElevationGroupItem _selectedWallElevationGroup;

        [RelayCommand]
        private void ToggleAiAssistant()
        {
            // When the module is off, the assistant is forced hidden instead of toggled, so it
            // cannot be left visible.
            if (!IsAiModuleEnabled)
            {
                IsAiAssistantVisible = false;
                return;
            }
            IsAiAssistantVisible = !IsAiAssistantVisible;
        }

        public void ExecuteAiQuickAction(AiQuickActionInfo action, Window ownerWindow = null)
        {
            // A null action or a blank action type does nothing.
            if (action == null || string.IsNullOrWhiteSpace(action.ActionType))
            {
                return;
            }

            // The type is compared ignoring case, but the target is compared with ==, which is
            // case-sensitive. A null TargetId becomes empty so those comparisons never throw.
            var type = action.ActionType.Trim();
            var target = (action.TargetId ?? string.Empty).Trim();

            if (type.Equals(d.uc.iov(), StringComparison.OrdinalIgnoreCase))
            {
                // These targets select settings tabs 0 to 3. An index the dialog does not have is
                // ignored there, and the dialog opens on its default tab.
                if (target == d.uc.iow()) { OpenSettingsFromAi(0, ownerWindow); return; }
                if (target == d.uc.iox()) { OpenSettingsFromAi(1, ownerWindow); return; }
                if (target == d.uc.ioy()) { OpenSettingsFromAi(2, ownerWindow); return; }
                if (target == d.uc.ioz()) { OpenSettingsFromAi(3, ownerWindow); return; }
                if (target == d.uc.ipa()) { OpenBlockCatalog(); return; }
                if (target == d.uc.ipb())
                {
                    // Uses the passed window if it is a MainWindow, otherwise the application's
                    // main window. If neither is a MainWindow, nothing opens.
                    var owner = ownerWindow as MainWindow ?? Application.Current.MainWindow as MainWindow;
                    owner?.OpenStructuralSetup();
                }
                // A target that matches nothing in this branch is dropped silently.
                return;
            }

            if (type.Equals(d.uc.ipc(), StringComparison.OrdinalIgnoreCase))
            {
                if (target == d.uc.ipd()) { SetPlan2DView(); return; }
                if (target == d.uc.ipe()) { Set3DView(); return; }
                if (target == d.uc.ipf()) { SetDrawingStudioViewWithRecalculation(); return; }
                if (target == d.uc.ipg()) { SetWarehouseViewWithOffcutSync(); }
                return;
            }

            // The third action type needs a non-empty target, which is then looked up as a wall
            // mark.
            if (type.Equals(d.uc.iph(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(target))
            {
                ExecuteAiQuickActionInternal(target);
            }
        }

        private void OpenSettingsFromAi(int tabIndex, Window ownerWindow)
        {
            // Without an explicit owner, the dialog is owned by the application's main window.
            var window = new SettingsWindow
            {
                Owner = ownerWindow ?? Application.Current.MainWindow
            };

            // A tab is preselected only when the window content is a Panel with a TabControl as a
            // direct child; any other layout keeps the default tab.
            if (window.Content is Panel panel)
            {
                var tabs = panel.Children.OfType<TabControl>().FirstOrDefault();
                if (tabs != null && tabIndex >= 0 && tabIndex < tabs.Items.Count)
                {
                    tabs.SelectedIndex = tabIndex;
                }
            }

            // ShowDialog blocks until the window closes. Only a true result applies the follow-up;
            // cancelling leaves the project untouched.
            var result = window.ShowDialog();
            if (result == true)
            {
                // The wall thickness constant is truncated to int (for example 250.9 becomes 250),
                // and the catalog is then refreshed for the current corner setting.
                InsertBlockWidth = (int)ProjectConstants.DefaultWallThickness;
                RefreshInsertCatalogOptions(InsertIsCorner);

                // With auto rebuild on, the whole layout is rebuilt; otherwise only the 3D scene
                // is redrawn.
                if (IsAutoRebuild)
                {
                    RebuildLayout();
                }
                else
                {
                    Refresh3DScene();
                }

                // Both the plan view's content and the view itself are invalidated so the new
                // settings show on the plan.
                if (plan2DView.Content is UIElement contentElement)
                {
                    contentElement.InvalidateVisual();
                }

                plan2DView.InvalidateVisual();
                StatusMessage = d.uc.ipi();
            }
        }

        private void ExecuteAiQuickActionInternal(string wallMark)
        {
            if (CurrentProject == null)
            {
                return;
            }

            // An empty wall list is rebuilt once before searching; if it is still empty, the
            // lookup fails below.
            if (ProjectWalls.Count == 0)
            {
                UpdateProjectWallsList();
            }

            // Marks match ignoring case, and the first match wins when marks repeat.
            var wall = ProjectWalls.FirstOrDefault(line => string.Equals(line.Mark, wallMark, StringComparison.OrdinalIgnoreCase));
            if (wall == null)
            {
                StatusMessage = d.uc.ipj() + wallMark + d.uc.ipk();
                return;
            }

            // The plan view is shown before the plane and selection are set, so the selected wall
            // appears there.
            SetPlan2DView();

            // The plane is taken from the wall's reference first, then looked up by PlaneId. If
            // both fail, the active plane stays as it was.
            if (wall.Plane != null)
            {
                ActivePlane = wall.Plane;
            }
            else if (wall.PlaneId != Guid.Empty)
            {
                var matchedPlane = CurrentProject.Planes.FirstOrDefault(plane => plane.Id == wall.PlaneId);
                if (matchedPlane != null)
                {
                    ActivePlane = matchedPlane;
                }
            }

            IsInspectorVisible = true;
            SelectedItem = wall;

            // FindCadCanvas may return null, in which case the redraw is skipped.
            var drawingSurface = FindCadCanvas(plan2DView);
            drawingSurface?.InvalidateVisual();

            StatusMessage = d.uc.ipl() + wall.Mark;
        }

        [RelayCommand]
        private void NewArc()
        {
            // Other tools are reset first so that only the arc tool is active.
            ResetOtherTools();
            IsNewArcToolActive = true;
            StatusMessage = d.uc.ibu();
        }

        public void FlipArcWall(LineModel line)
        {
            // Straight lines, null input or no open project leave everything unchanged.
            if (line == null || CurrentProject == null || !line.IsArc)
            {
                return;
            }
            // The snapshot is taken before the flip so the previous arc direction can be restored.
            SaveStateForUndo();
            // On failure, the reason from TryFlipArcDirection is shown as a warning and nothing is
            // redrawn or recalculated.
            if (!line.TryFlipArcDirection(out var message))
            {
                MessageBox.Show(message, d.uc.idm(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The plan is redrawn first, then elevations are recalculated project-wide, and only
            // then is this line synced with its contours.
            RedrawArcWallOnPlan(line);
            CurrentProject.RecalculatePlaneElevationsAndLeveling();
            SyncLineWithContours(line);
            MarkAsModified();
            // The 3D scene is refreshed here only when auto rebuild is off.
            if (!IsAutoRebuild)
            {
                Refresh3DScene();
            }
        }

        /// <summary>
        /// Same sequence as FlipArcWall, but resetting to straight has no failure branch.
        /// </summary>
        public void ResetArcWallToStraight(LineModel line)
        {
            if (line == null || CurrentProject == null || !line.IsArc)
            {
                return;
            }
            SaveStateForUndo();
            line.ResetArcToStraight();
            RedrawArcWallOnPlan(line);
            CurrentProject.RecalculatePlaneElevationsAndLeveling();
            SyncLineWithContours(line);
            MarkAsModified();
            if (!IsAutoRebuild)
            {
                Refresh3DScene();
            }
        }

        private void RecalculateAfterLineChange(object sender, PropertyChangedEventArgs e)
        {
            // While _ignoreSelectionPropertyChanges is set, line changes are ignored, so updates made
            // in bulk do not each trigger a recalculation.
            if (_ignoreSelectionPropertyChanges)
            {
                return;
            }
            // A sender that is not a LineModel is ignored.
            var changedLine = sender as LineModel;
            if (changedLine == null || CurrentProject == null)
            {
                return;
            }

            // Only these fourteen property names lead to a recalculation; any other property
            // change is ignored.
            if (e.PropertyName == d.uc.icq() || e.PropertyName == d.uc.ioc() ||
                e.PropertyName == d.uc.ipm() || e.PropertyName == d.uc.ipn() ||
                e.PropertyName == d.uc.iok() || e.PropertyName == d.uc.ipo() ||
                e.PropertyName == d.uc.icp() || e.PropertyName == d.uc.ipp() ||
                e.PropertyName == d.uc.ioi() || e.PropertyName == d.uc.ipq() ||
                e.PropertyName == d.uc.ipr() || e.PropertyName == d.uc.ico() ||
                e.PropertyName == d.uc.ijx() || e.PropertyName == d.uc.icr())
            {
                // Elevations are recalculated before the changed line is synced with contours, and
                // both run inside RunPreservingSelection.
                RunPreservingSelection(delegate
                {
                    CurrentProject.RecalculatePlaneElevationsAndLeveling();
                    SyncLineWithContours(changedLine);
                });
            }
        }

        private void RecalculateAfterOpeningChange(object sender, PropertyChangedEventArgs e)
        {
            // Opening changes are ignored while either _ignoreOpeningPropertyChanges or
            // _ignoreSelectionPropertyChanges is set.
            if (_ignoreOpeningPropertyChanges || _ignoreSelectionPropertyChanges)
            {
                return;
            }
            var changedOpening = sender as OpeningModel;
            if (changedOpening == null || CurrentProject == null)
            {
                return;
            }
            // Only these six property names pass. Unlike line changes, no contour sync follows,
            // only the elevation recalculation.
            if (e.PropertyName != d.uc.ior() && e.PropertyName != d.uc.ips() && e.PropertyName != d.uc.ijz() && e.PropertyName != d.uc.ios() && e.PropertyName != d.uc.iot() && e.PropertyName != d.uc.icn())
            {
                return;
            }
            RunPreservingSelection(delegate
            {
                CurrentProject.RecalculatePlaneElevationsAndLeveling();
            });
        }

        /// <summary>
        /// Recursive depth-first walk over the visual tree. It stops at the first CadCanvas on each
        /// branch, so canvases nested inside a canvas are not visited on their own.
        /// </summary>
        private static void InvalidateCadCanvases(DependencyObject element)
        {
            if (element == null)
            {
                return;
            }
            if (element is DaltaZo.Views.CadCanvas cadCanvas)
            {
                ((UIElement)cadCanvas).InvalidateVisual();
                return;
            }
            var childrenCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childrenCount; i++)
            {
                InvalidateCadCanvases(VisualTreeHelper.GetChild(element, i));
            }
        }

        /// <summary>
        /// Вычисляет минимальное евклидово расстояние от точки <paramref name="a"/> до отрезка или дуги <see cref="LineModel"/>.
        /// </summary>
        internal static double DistanceToWall(Point a, LineModel b)
        {
            // A wall missing an endpoint returns double.MaxValue, so it never wins a nearest-wall
            // comparison.
            if (b.StartNode == null || b.EndNode == null)
            {
                return double.MaxValue;
            }

            // The arc distance is used only when arc metrics exist and the projection succeeds;
            // otherwise the straight segment between the nodes is measured. Example: point (3,4)
            // with closest arc point (0,0) gives sqrt(9+16) = 5.
            if (b.TryGetArcMetrics(out ArcCircleMetrics metrics)
                && ArcGeometryHelper.TryProjectOntoArc(in metrics, a, 300.0, out _, out _, out Point closest))
            {
                double arcDx = a.X - closest.X;
                double arcDy = a.Y - closest.Y;
                return Math.Sqrt(arcDx * arcDx + arcDy * arcDy);
            }

            // Only the X and Y of the start and end nodes are used.
            return DistanceToSegment(a, new Point(b.StartNode.X, b.StartNode.Y), new Point(b.EndNode.X, b.EndNode.Y));
        }

        [RelayCommand]
        private void SetDrawingStudioViewWithRecalculation()
        {
            // 3D mode is switched off before the layout work. With auto rebuild on, the full
            // rebuild runs; otherwise layouts and specifications are refreshed with true.
            Is3DMode = false;
            if (IsAutoRebuild)
            {
                RebuildLayout();
            }
            else
            {
                RefreshLayoutsAndSpecifications(true);
            }
            // The view is swapped only after the recalculation, so it opens with the updated data.
            CurrentView = drawingStudioView;
        }

        [RelayCommand]
        private void SetWarehouseViewWithOffcutSync()
        {
            Is3DMode = false;
            // DataContext is reassigned only when it differs, so a repeated switch leaves the
            // existing bindings alone.
            if (warehouseView.DataContext != WarehouseVM)
            {
                warehouseView.DataContext = WarehouseVM;
            }
            if (CurrentProject != null)
            {
                // Offcuts are synced only when a project is open; the warehouse view is shown
                // either way.
                CornerCutService.SyncWarehouseOffcutsNow(CurrentProject, WarehouseVM);
            }
            CurrentView = warehouseView;
        }
    }
}
