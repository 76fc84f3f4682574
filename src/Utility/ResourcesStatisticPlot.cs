/*
 * Draws a per-day income and outcome line chart for one selected resource as a UI mesh, with a
 * background grid and hoverable markers on each data point. PlotDrawer keeps one persistent native
 * hash map per resource, keyed by day index. A Burst job fills these maps incrementally from the
 * shared per-day statistics list and pads days that have no statistic. ResourcesStatisticPlot asks
 * PlotDrawer for the selected resource's values over the chosen day range, scales them against a
 * rounded maximum, and rebuilds the mesh when the data, range or resource changes. Initialize must
 * run before any update, and OnDestroy releases the native containers.
 */
using System.Collections.Generic;
using Systems.GameStateSystems;
using UI;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;

namespace Utility
{
    public class ResourcesStatisticPlot : Graphic
    {
        /// <summary>
        /// Width of the chart in day columns: the plot width is split into this many cells, and
        /// each data point advances one cell to the right.
        /// </summary>
        public const int DAYS_IN_PLOT = 20;
        /// <summary>
        /// Number of horizontal grid rows; UpdatePlot divides the rounded maximum by it to get the
        /// label step, e.g. 300 / 10 = 30.
        /// </summary>
        public const int VALUES_IN_PLOT = 10;

        [SerializeField] private Color _gridColor = Color.white;
        [Range(0.05f, 8)]
        [SerializeField] private float _gridThickness = 0.1f;

        [SerializeField] private Color _outcomeColor = Color.red;
        [Range(0.05f, 8)]
        [SerializeField] private float _outcomeThickness = 1f;

        [SerializeField] private Color _incomeColor = Color.green;
        [Range(0.05f, 8)]
        [SerializeField] private float _incomeThickness = 1f;

        /// <summary>
        /// Pool of hover markers reused on every update: SetPoints fills them in order and hides
        /// the rest. It indexes this list directly, so the list needs one element per marker
        /// placed.
        /// </summary>
        [SerializeField] private System.Collections.Generic.List<HintableElement> _points;

        private PlotDrawer _plot;
        private float2 _gridSize;
        /// <summary>
        /// Maps (list position, value / max) to local coordinates: x is multiplied by the column
        /// width and y by the full plot height.
        /// </summary>
        private float2 _scaler;
        private float _plotWidth;
        private float _plotHeight;

        /// <summary>
        /// RectTransforms of _points in the same order, so positions can be set without calling
        /// GetComponent on each update.
        /// </summary>
        private System.Collections.Generic.List<RectTransform> _pointsRects;

        public Color IncomeColor => _incomeColor;
        public Color OutcomeColor => _outcomeColor;

        public void Initialize(NativeList<ResourceStatData> perDayStatistic)
        {
            // Creating the drawer caches every existing statistic at once; People is then selected
            // as the starting resource.
            _plot = PlotDrawer.Initialize(perDayStatistic);
            UpdateActiveResource(ResourceType.People);
            // The rect size is captured only here, so the grid and scaler do not follow later size
            // changes of the rect.
            var swapPoint = rectTransform.rect;
            _plotWidth = swapPoint.width;
            _plotHeight = swapPoint.height;
            InitializeGrid();
            _pointsRects = new System.Collections.Generic.List<RectTransform>();
            foreach (var point in _points)
            {
                _pointsRects.Add(point.GetComponent<RectTransform>());
            }
        }

        /// <summary>
        /// Runs the caching job and repositions the markers in both branches, but marks the mesh
        /// dirty only when new data arrived. The out values are the rounded maximum and the label
        /// step; the return value tells whether new data was cached.
        /// </summary>
        public bool UpdatePlot(out int maxValue, out int step)
        {
            if (_plot.UpdatePlot() == false)
            {
                var data = _plot.GetDataForResource();
                maxValue = GetYMaxValue(data);
                // Example: a largest daily value of 237 gives maxValue 300 and step 30.
                step = maxValue / VALUES_IN_PLOT;
                SetPoints(data, maxValue);
                return false;
            }

            var currentData = _plot.GetDataForResource();
            maxValue = GetYMaxValue(currentData);
            step = maxValue / VALUES_IN_PLOT;
            SetPoints(currentData, maxValue);
            SetVerticesDirty();
            return true;
        }

        /// <summary>
        /// Places markers at the same scaled positions DrawPlot uses, so each marker sits on a line
        /// vertex, and stores the value as the hint text. Resources with an outcome use two markers
        /// per entry, People one.
        /// </summary>
        private void SetPoints(System.Collections.Generic.List<int2> data, int maxValue)
        {
            var currentPointIndex = 0;
            for (int i = 0; i < data.Count; i++)
            {
                // x is the entry's position in the list, not its day number, so the first entry
                // always sits at the left edge.
                float2 plotPoint = new float2(i, (float)data[i].x / maxValue) * _scaler;
                HintData incomeData = new HintData() { Tittle = data[i].x.ToString() };
                _pointsRects[currentPointIndex].anchoredPosition = new Vector3(plotPoint.x, plotPoint.y, 0);
                _points[currentPointIndex].data = incomeData;
                _points[currentPointIndex].gameObject.SetActive(true);
                currentPointIndex++;
                // People entries carry -1 as y, so they get only the income marker.
                if (data[i].y >= 0)
                {
                    plotPoint = new float2(i, (float)data[i].y / maxValue) * _scaler;
                    var outcomeData = new HintData() { Tittle = data[i].y.ToString() };
                    _pointsRects[currentPointIndex].anchoredPosition = new Vector3(plotPoint.x, plotPoint.y, 0);
                    _points[currentPointIndex].data = outcomeData;
                    _points[currentPointIndex].gameObject.SetActive(true);
                    currentPointIndex++;
                }
            }

            // Markers not used this time are deactivated; for example, 3 entries with outcomes use
            // 6 markers and every later marker is hidden.
            if (currentPointIndex >= _points.Count)
            {
                return;
            }

            for (int i = currentPointIndex; i < _points.Count; i++)
            {
                _points[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// PlotDrawer empties its cached list only when the range actually changes, and a mesh
        /// rebuild is requested only in that case.
        /// </summary>
        public bool UpdateDaysRange(int2 newRange)
        {
            if (_plot.UpdateDaysRange(newRange) == false)
            {
                return false;
            }

            SetVerticesDirty();
            return true;
        }

        /// <summary>
        /// Same pattern for switching resource: returns false and leaves the mesh alone when the
        /// resource is unchanged or the drawer's native state is not created.
        /// </summary>
        public bool UpdateActiveResource(ResourceType newResourceType)
        {
            if (_plot.UpdateActiveResource(newResourceType) == false)
            {
                return false;
            }

            SetVerticesDirty();
            return true;
        }

        private void InitializeGrid()
        {
            // Example: a 400×200 rect gives 20×20 cells and a scaler of (20, 200), so the fourth
            // entry at half of the maximum sits at (60, 100).
            _gridSize = new float2(_plotWidth / DAYS_IN_PLOT, _plotHeight / VALUES_IN_PLOT);
            _scaler = new float2(_gridSize.x, _plotHeight);
        }

        protected override void OnDestroy()
        {
            // Frees the drawer's persistent native containers; the statistics list passed to
            // Initialize is not disposed here.
            _plot?.Dispose();
        }

        /// <summary>
        /// Rebuilds the whole mesh from scratch. All quads share one vertex counter, so each quad's
        /// triangle indices point at its own four vertices.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Nothing is drawn before Initialize or once the drawer's helper is no longer created.
            if (_plot == null || _plot.IsCreated == false)
            {
                return;
            }

            vh.Clear();
            var vertexOffset = 0;
            var data = _plot.GetDataForResource();
            // Uses the same rounding as UpdatePlot, so the lines and the markers share one
            // vertical scale.
            var maxValue = GetYMaxValue(data);
            DrawHorizontalGrid(ref vh, ref vertexOffset);
            DrawVerticalGrid(ref vh, ref vertexOffset);
            // The plot is added after the grid so its lines render over the grid lines.
            DrawPlot(ref vh, ref vertexOffset, data, maxValue);
        }

        /// <summary>
        /// Draws one segment between each pair of consecutive entries, so n entries give n−1 income
        /// segments, and a list with fewer than two entries draws no lines.
        /// </summary>
        private void DrawPlot(ref VertexHelper vh, ref int offset, System.Collections.Generic.List<int2> data, int maxValue)
        {
            var simpleVertex = UIVertex.simpleVert;
            for (int i = 1; i < data.Count; i++)
            {
                int2 cashFlow = data[i - 1];
                var currentFlow = data[i];
                float2 from = new float2(i - 1, (float)cashFlow.x / maxValue) * _scaler;
                float2 to = new float2(i, (float)currentFlow.x / maxValue) * _scaler;
                DrawLine(ref vh, ref simpleVertex, ref offset, from, to, _incomeThickness, _incomeColor);

                // The outcome segment is skipped when either end is negative, which covers People
                // entries whose y is -1.
                if (cashFlow.y < 0 || currentFlow.y < 0)
                {
                    continue;
                }

                from = new float2(i - 1, (float)cashFlow.y / maxValue) * _scaler;
                to = new float2(i, (float)currentFlow.y / maxValue) * _scaler;
                DrawLine(ref vh, ref simpleVertex, ref offset, from, to, _outcomeThickness, _outcomeColor);
            }
        }

        /// <summary>
        /// Takes the largest income or outcome value, rounds it up to the next multiple of 100, and
        /// never returns less than 100. This floor also keeps the later divisions by maxValue away
        /// from zero. Examples: 237 gives 300, 400 stays 400, and 0 or an empty list gives 100.
        /// </summary>
        private int GetYMaxValue(System.Collections.Generic.List<int2> data)
        {
            var maxValue = 0;
            for (int i = 0; i < data.Count; i++)
            {
                maxValue = math.max(maxValue, math.max(data[i].x, data[i].y));
            }

            var normalizedValue = math.ceil(maxValue / 100.0f) * 100;
            return (int)math.max(normalizedValue, 100);
        }

        /// <summary>
        /// Draws VALUES_IN_PLOT full-width lines at heights of 0 through 9 cells; no line is drawn
        /// at the full plot height.
        /// </summary>
        private void DrawHorizontalGrid(ref VertexHelper vh, ref int offset)
        {
            var simpleVertex = UIVertex.simpleVert;
            for (int i = 0; i < VALUES_IN_PLOT; i++)
            {
                DrawLine(ref vh, ref simpleVertex, ref offset,
                    new float2(0, _gridSize.y * i), new float2(_plotWidth, _gridSize.y * i),
                    _gridThickness, _gridColor);
            }
        }

        /// <summary>
        /// Draws DAYS_IN_PLOT full-height lines at 0 through 19 column widths.
        /// </summary>
        private void DrawVerticalGrid(ref VertexHelper vh, ref int offset)
        {
            var simpleVertex = UIVertex.simpleVert;
            for (int i = 0; i < DAYS_IN_PLOT; i++)
            {
                DrawLine(ref vh, ref simpleVertex, ref offset,
                    new float2(_gridSize.x * i, 0), new float2(_gridSize.x * i, _plotHeight),
                    _gridThickness, _gridColor);
            }
        }

        /// <summary>
        /// Emits a quad of the given thickness along from→to. The angle between straight up and the
        /// segment direction rotates a horizontal half-thickness offset, and adding that offset to
        /// both endpoints gives the four corners.
        /// </summary>
        private void DrawLine(ref VertexHelper vh, ref UIVertex vertex, ref int offset,
            float2 from, float2 to, float thickness, Color lineColor)
        {
            vertex.color = lineColor;
            // Dividing by the canvas scale factor keeps the quad the same on-screen width at any
            // canvas scale.
            thickness /= canvas.scaleFactor;
            var halfThickness = thickness / 2;

            var apply = to - from;
            var angle = math.degrees(Extensions.Angle(new float2(0, 1), apply));

            var topLeft = new float2(-halfThickness, 0);
            var topRight = new float2(halfThickness, 0);

            topLeft = topLeft.GetRotatedPoint(angle);
            topRight = topRight.GetRotatedPoint(angle);
            var pointTopLeft = from + topLeft;
            var pointTopRight = from + topRight;
            var pointBottomLeft = to + topLeft;
            var pointBottomRight = to + topRight;

            // Vertices are added in the order top-left, bottom-left, bottom-right, top-right,
            // which the two triangles below rely on.
            vertex.position = new Vector3(pointTopLeft.x, pointTopLeft.y);
            vh.AddVert(vertex);
            vertex.position = new Vector3(pointBottomLeft.x, pointBottomLeft.y);
            vh.AddVert(vertex);
            vertex.position = new Vector3(pointBottomRight.x, pointBottomRight.y);
            vh.AddVert(vertex);
            vertex.position = new Vector3(pointTopRight.x, pointTopRight.y);
            vh.AddVert(vertex);

            // Triangle indices are absolute within the VertexHelper, so offset must advance past
            // the four vertices just added before the next quad.
            vh.AddTriangle(offset, offset + 1, offset + 2);
            vh.AddTriangle(offset + 2, offset + 3, offset);
            offset += 4;
        }
    }

    /// <summary>
    /// Owns the per-resource caches in persistent native memory plus the selection state, and
    /// builds the list that both the mesh and the markers read. Resource map values are (daily
    /// increase, daily decrease); the population map stores a single count.
    /// </summary>
    public class PlotDrawer
    {
        /// <summary>
        /// Built lazily by GetDataForResource and reused until a change empties it. Its capacity
        /// covers 20 days plus the leading entry added when the range starts at 0.
        /// </summary>
        private List<int2> _currentResourceGraphData;
        private NativeList<ResourceStatData> _statistic;
        /// <summary>
        /// A single struct shared with the job through a NativeReference, so the job's progress
        /// indexes and redraw flag persist between runs.
        /// </summary>
        private NativeReference<PlotCacheHelper> _cacheHelper;

        private NativeParallelHashMap<int, int2> _foodCache;
        private NativeParallelHashMap<int, int2> _woodCache;
        private NativeParallelHashMap<int, int2> _stoneCache;
        private NativeParallelHashMap<int, int2> _ironCache;
        private NativeParallelHashMap<int, int2> _moneyCache;
        private NativeParallelHashMap<int, int2> _soulsCache;
        private NativeParallelHashMap<int, int2> _spiritCache;
        private NativeParallelHashMap<int, int2> _bonesCache;
        private NativeParallelHashMap<int, int> _populationCache;

        /// <summary>
        /// False before creation or after the helper is released, which makes the update methods
        /// and OnPopulateMesh return early.
        /// </summary>
        public bool IsCreated => _cacheHelper.IsCreated;

        public static PlotDrawer Initialize(NativeList<ResourceStatData> perDayStatistic)
        {
            // Keeps the initial map capacity at least 1, even when no statistics exist yet.
            var currentCapacity = math.max(perDayStatistic.Length, 1);
            var returnElement = new PlotDrawer
            {
                _currentResourceGraphData = new List<int2>(ResourcesStatisticPlot.DAYS_IN_PLOT + 1),
                _statistic = perDayStatistic,
                _cacheHelper = new NativeReference<PlotCacheHelper>(Allocator.Persistent),
                _foodCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _woodCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _stoneCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _ironCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _moneyCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _soulsCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _spiritCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _bonesCache = new NativeParallelHashMap<int, int2>(currentCapacity, Allocator.Persistent),
                _populationCache = new NativeParallelHashMap<int, int>(currentCapacity, Allocator.Persistent)
            };
            // Fills the caches synchronously from every statistic already present before the
            // drawer is returned.
            CacheStatisticDataJob.Run(returnElement);
            return returnElement;
        }

        public void Dispose()
        {
            if (_cacheHelper.IsCreated)
            {
                _cacheHelper.Dispose();
            }

            if (_foodCache.IsCreated)
            {
                _foodCache.Dispose();
            }

            if (_woodCache.IsCreated)
            {
                _woodCache.Dispose();
            }

            if (_stoneCache.IsCreated)
            {
                _stoneCache.Dispose();
            }

            if (_ironCache.IsCreated)
            {
                _ironCache.Dispose();
            }

            if (_moneyCache.IsCreated)
            {
                _moneyCache.Dispose();
            }

            if (_soulsCache.IsCreated)
            {
                _soulsCache.Dispose();
            }

            if (_populationCache.IsCreated)
            {
                _populationCache.Dispose();
            }

            if (_spiritCache.IsCreated)
            {
                _spiritCache.Dispose();
            }

            if (_bonesCache.IsCreated)
            {
                _bonesCache.Dispose();
            }
        }

        /// <summary>
        /// Returns the cached list when it is non-empty. Otherwise it rebuilds the list from the
        /// selected resource's map over DaysRange, capped at the current day count. Example: range
        /// (1, 20) with dayCount 7 reads days 0 through 6, giving 7 entries.
        /// </summary>
        public List<int2> GetDataForResource()
        {
            // With a day count of 0 nothing is read from the maps, and the list is returned as it
            // is.
            if (GameState.CommonState.dayCount == 0)
            {
                return _currentResourceGraphData;
            }

            if (_currentResourceGraphData.Count > 0)
            {
                return _currentResourceGraphData;
            }

            var currentDayCount = math.min(GameState.CommonState.dayCount, _cacheHelper.Value.DaysRange.y);
            // DaysRange.x is treated as 1-based here; a start of 0 yields -1, which adds a leading
            // entry before day 0.
            var dayIndex = _cacheHelper.Value.DaysRange.x - 1;
            // The leading entry is zero for resources, or day 0's population with -1 as the
            // outcome for People, and reading then starts at day 0. Example: range (0, 20) with
            // dayCount 3 gives the leading entry plus days 0 through 2, so 4 entries.
            if (dayIndex < 0)
            {
                switch (_cacheHelper.Value.CurrentResourceType)
                {
                    case ResourceType.Food:
                        // An int converts to int2 with both components set to it, so this adds (0,
                        // 0).
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.Wood:
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.Stone:
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.Iron:
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.Money:
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.Souls:
                        _currentResourceGraphData.Add(0);
                        break;

                    case ResourceType.People:
                        _currentResourceGraphData.Add(new int2(_populationCache[0], -1));
                        break;
                    case ResourceType.Spirit:
                        _currentResourceGraphData.Add(0);
                        break;
                    case ResourceType.Bones:
                        _currentResourceGraphData.Add(0);
                        break;
                }

                dayIndex = 0;
            }

            // Indexer lookups rely on the job having filled every day index below dayCount,
            // including padded days.
            for (int i = dayIndex; i < currentDayCount; i++)
            {
                switch (_cacheHelper.Value.CurrentResourceType)
                {
                    case ResourceType.Food:
                        _currentResourceGraphData.Add(_foodCache[i]);
                        break;

                    case ResourceType.Wood:
                        _currentResourceGraphData.Add(_woodCache[i]);
                        break;

                    case ResourceType.Stone:
                        _currentResourceGraphData.Add(_stoneCache[i]);
                        break;

                    case ResourceType.Iron:
                        _currentResourceGraphData.Add(_ironCache[i]);
                        break;

                    case ResourceType.Money:
                        _currentResourceGraphData.Add(_moneyCache[i]);
                        break;

                    case ResourceType.Souls:
                        _currentResourceGraphData.Add(_soulsCache[i]);
                        break;
                    case ResourceType.Spirit:
                        _currentResourceGraphData.Add(_spiritCache[i]);
                        break;
                    case ResourceType.Bones:
                        _currentResourceGraphData.Add(_bonesCache[i]);
                        break;

                    case ResourceType.People:
                        // Population has no outcome; the -1 makes DrawPlot and SetPoints skip the
                        // second series.
                        _currentResourceGraphData.Add(new int2(_populationCache[i], -1));
                        break;

                }
            }

            return _currentResourceGraphData;

        }

        /// <summary>
        /// Copies the helper out, changes it and writes it back, because Value returns a copy and
        /// edits to it would otherwise be lost. A real change empties the list so the next
        /// GetDataForResource rebuilds it.
        /// </summary>
        public bool UpdateActiveResource(ResourceType newResourceType)
        {
            if (_cacheHelper.IsCreated == false)
            {
                return false;
            }

            var cacheValue = _cacheHelper.Value;
            var wasChanged = cacheValue.UpdateResourceType(newResourceType);
            _cacheHelper.Value = cacheValue;
            if (wasChanged)
            {
                _currentResourceGraphData.Clear();
            }

            return wasChanged;
        }

        /// <summary>
        /// Same copy-modify-write pattern as UpdateActiveResource, applied to the visible day
        /// range.
        /// </summary>
        public bool UpdateDaysRange(int2 newRange)
        {
            if (_cacheHelper.IsCreated == false)
            {
                return false;
            }

            var cacheValue = _cacheHelper.Value;
            var wasChanged = cacheValue.UpdateDaysRange(newRange);
            _cacheHelper.Value = cacheValue;
            if (wasChanged)
            {
                _currentResourceGraphData.Clear();
            }

            return wasChanged;
        }

        /// <summary>
        /// Runs the caching job immediately. The job clears the redraw flag first, so the result is
        /// true only when this run cached new statistics or days, not because of an earlier
        /// resource or range change.
        /// </summary>
        public bool UpdatePlot()
        {
            CacheStatisticDataJob.Run(this);
            if (_cacheHelper.Value.RequireRedraw)
            {
                _currentResourceGraphData.Clear();
            }

            return _cacheHelper.Value.RequireRedraw;
        }

        /// <summary>
        /// Selection and progress state. Each Update method ignores an equal value; otherwise it
        /// stores the new value and raises the redraw flag, which only ResetRedraw lowers. A
        /// default instance starts at day index 0 and statistic index 0.
        /// </summary>
        private struct PlotCacheHelper
        {
            private ResourceType _currentResourceType;
            private int2 _daysRange;
            private int _latestDayIndex;
            private int _latestStatisticIndex;
            private bool _requireRedraw;

            public ResourceType CurrentResourceType => _currentResourceType;
            public int2 DaysRange => _daysRange;
            public int LatestDayIndex => _latestDayIndex;
            public int LatestStatisticIndex => _latestStatisticIndex;
            public bool RequireRedraw => _requireRedraw;

            public bool UpdateResourceType(ResourceType newResourceType)
            {
                if (_currentResourceType == newResourceType)
                {
                    return false;
                }

                _requireRedraw = true;
                _currentResourceType = newResourceType;
                return true;
            }

            public bool UpdateDaysRange(int2 newRange)
            {
                if (math.all(_daysRange == newRange))
                {
                    return false;
                }

                _requireRedraw = true;
                _daysRange = newRange;
                return true;
            }

            public bool UpdateLatestDayIndex(int newDayIndex)
            {
                if (_latestDayIndex == newDayIndex)
                {
                    return false;
                }

                _requireRedraw = true;
                _latestDayIndex = newDayIndex;
                return true;
            }

            public bool UpdateLatestStatisticIndex(int newStatisticIndex)
            {
                if (_latestStatisticIndex == newStatisticIndex)
                {
                    return false;
                }

                _requireRedraw = true;
                _latestStatisticIndex = newStatisticIndex;
                return true;
            }

            public void ResetRedraw()
            {
                _requireRedraw = false;
            }
        }

        /// <summary>
        /// Appends newly arrived statistics to the maps and pads days that have no statistic.
        /// Progress is recorded in the shared helper, so each run handles only what is new.
        /// </summary>
        [BurstCompile]
        private struct CacheStatisticDataJob : IJob
        {
            private NativeList<ResourceStatData> _statistic;
            private NativeReference<PlotCacheHelper> _cacheHelper;
            private int _currentDayIndex;
            private int _currentPopulation;

            private NativeParallelHashMap<int, int2> _foodCache;
            private NativeParallelHashMap<int, int2> _woodCache;
            private NativeParallelHashMap<int, int2> _stoneCache;
            private NativeParallelHashMap<int, int2> _ironCache;
            private NativeParallelHashMap<int, int2> _moneyCache;
            private NativeParallelHashMap<int, int2> _soulsCache;
            private NativeParallelHashMap<int, int2> _spiritCache;
            private NativeParallelHashMap<int, int2> _bonesCache;
            private NativeParallelHashMap<int, int> _populationCache;

            /// <summary>
            /// Executes synchronously on the calling thread. The current day index and population
            /// are read from game state at this moment and are used for padding.
            /// </summary>
            public static void Run(PlotDrawer plot)
            {
                IJobExtensions.Run(new CacheStatisticDataJob
                {
                    _statistic = plot._statistic,
                    _cacheHelper = plot._cacheHelper,
                    _currentDayIndex = GameState.CommonState.dayCount - 1,
                    _currentPopulation = GameState.CommonState.populationValue,
                    _foodCache = plot._foodCache,
                    _woodCache = plot._woodCache,
                    _stoneCache = plot._stoneCache,
                    _ironCache = plot._ironCache,
                    _moneyCache = plot._moneyCache,
                    _soulsCache = plot._soulsCache,
                    _spiritCache = plot._spiritCache,
                    _bonesCache = plot._bonesCache,
                    _populationCache = plot._populationCache
                });
            }

            public void Execute()
            {
                var cacheHelper = _cacheHelper.Value;
                cacheHelper.ResetRedraw();
                // Resumes at the first unprocessed statistic. Each statistic's DayIndex must not
                // already be in the maps, because entries are inserted with Add rather than
                // overwritten.
                for (int i = cacheHelper.LatestStatisticIndex; i < _statistic.Length; i++)
                {
                    var statistic = _statistic[i];
                    // Example: latest day 2 and a statistic for day 5 give dayDiff 2, so days 3
                    // and 4 are padded first; consecutive days give 0 and pad nothing.
                    var dayDiff = statistic.DayIndex - cacheHelper.LatestDayIndex - 1;
                    FillEmptyDays(cacheHelper.LatestDayIndex, dayDiff);
                    CacheResourceForDay(_foodCache, statistic.DayIndex, 
                        new int2(statistic.Food.valueContainer.dailyIncrease, statistic.Food.valueContainer.dailyDecrease));
                    CacheResourceForDay(_woodCache, statistic.DayIndex, 
                        new int2(statistic.Wood.valueContainer.dailyIncrease, statistic.Wood.valueContainer.dailyDecrease));
                    CacheResourceForDay(_stoneCache, statistic.DayIndex, 
                        new int2(statistic.Stone.valueContainer.dailyIncrease, statistic.Stone.valueContainer.dailyDecrease));
                    CacheResourceForDay(_ironCache, statistic.DayIndex, 
                        new int2(statistic.Iron.valueContainer.dailyIncrease, statistic.Iron.valueContainer.dailyDecrease));
                    CacheResourceForDay(_moneyCache, statistic.DayIndex, 
                        new int2(statistic.Money.valueContainer.dailyIncrease, statistic.Money.valueContainer.dailyDecrease));
                    CacheResourceForDay(_soulsCache, statistic.DayIndex, 
                        new int2(statistic.Souls.valueContainer.dailyIncrease, statistic.Souls.valueContainer.dailyDecrease));
                    CacheResourceForDay(_spiritCache, statistic.DayIndex,
                        new int2(statistic.Spirit.valueContainer.dailyIncrease, statistic.Spirit.valueContainer.dailyDecrease));
                    CacheResourceForDay(_bonesCache, statistic.DayIndex,
                        new int2(statistic.Bones.valueContainer.dailyIncrease, statistic.Bones.valueContainer.dailyDecrease));
                    CacheResourceForDay(_populationCache, statistic.DayIndex, statistic.Population);
                    cacheHelper.UpdateLatestDayIndex(statistic.DayIndex);
                    // Stores i for earlier entries and Length for the last one, so the next run
                    // starts after everything processed here; with 3 entries the index ends at 3.
                    cacheHelper.UpdateLatestStatisticIndex(i == _statistic.Length - 1 ? _statistic.Length : i);
                }

                // Pads from the last cached day up to today, then makes sure day 0 exists, because
                // padding begins after LatestDayIndex. Example: dayCount 3 with nothing cached
                // pads days 1 and 2, then day 0.
                if (_currentDayIndex - cacheHelper.LatestDayIndex > 0)
                {
                    var daysDiff = _currentDayIndex - cacheHelper.LatestDayIndex;
                    FillEmptyDays(cacheHelper.LatestDayIndex, daysDiff);
                    cacheHelper.UpdateLatestDayIndex(_currentDayIndex);
                    if (_populationCache.ContainsKey(0) == false)
                    {
                        FillEmptyDays(-1, 1);
                    }
                }

                // Covers the first day when there are no statistics: dayCount 1 gives a current
                // index of 0, which the block above skips, so day 0 is padded here.
                if (_statistic.Length == 0 && _currentDayIndex >= 0 && _populationCache.ContainsKey(0) == false)
                {
                    FillEmptyDays(-1, _currentDayIndex + 1);
                    cacheHelper.UpdateLatestDayIndex(_currentDayIndex);
                }

                // Writes the local copy back so the job's index and flag changes persist in the
                // shared reference.
                _cacheHelper.Value = cacheHelper;
            }

            private void CacheResourceForDay<T>(NativeParallelHashMap<int, T> map, int day, T value) where T : unmanaged
            {
                map.Add(day, value);
            }

            /// <summary>
            /// Adds days latestDay+1 through latestDay+daysDiff with zero increase and decrease for
            /// every resource and the current population for people; a zero or negative daysDiff
            /// adds nothing.
            /// </summary>
            private void FillEmptyDays(int latestDay, int daysDiff)
            {
                for (int i = 1; i <= daysDiff; i++)
                {
                    _foodCache.Add(latestDay + i, 0);
                    _woodCache.Add(latestDay + i, 0);
                    _stoneCache.Add(latestDay + i, 0);
                    _ironCache.Add(latestDay + i, 0);
                    _moneyCache.Add(latestDay + i, 0);
                    _soulsCache.Add(latestDay + i, 0);
                    _spiritCache.Add(latestDay + i, 0);
                    _bonesCache.Add(latestDay + i, 0);
                    _populationCache.Add(latestDay + i, _currentPopulation);
                }
            }
        }
    }
}
