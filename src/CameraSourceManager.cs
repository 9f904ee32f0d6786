/*
 * Holds the ordered grid of camera tiles that the view lays out. The grid is padded with spacer
 * entries so the rows are full. Every source gets a random element id, and drag-and-drop swaps
 * sources by that id. Positions can be saved as (connection id, camera id) pairs and restored
 * later, which rebuilds the list. `Sync` is locked only by `SwapPositions`.
 */
namespace SafeGuardWebApp
{
    public class CameraSourceManager
    {
        /// <summary>
        /// Camera id 99999 marks an empty spacer tile rather than a real camera.
        /// </summary>
        public class CameraSource
        {
            public int Index { get; set; }
            public int CameraID { get; set; }
            public string Name { get; set; }
            public string ElementID { get; set; } = string.Empty;
            public string ImageURL { get; set; } = string.Empty;
            public BaseRemoteCalls.ConnectionInformation connection { get; set; }
            public bool Connected { get; set; } = true;
            public CameraSource(int cameraid, string name = "")
            {
                CameraID = cameraid;
                Name = name;
            }
            public static int GetSpacerID()
            {
                return 99999;
            }
            public bool IsSpacer()
            {
                return CameraID == GetSpacerID();
            }
        }

        /// <summary>
        /// This is the image URL given to every spacer tile.
        /// </summary>
        const string SPACER_SOURCE = "/images/spacer.png";
        private List<CameraSource> _camera_sources = new List<CameraSource>();
        private CameraViewManager _cameraViewManager = new CameraViewManager();
        public CameraViewManager Viewmanager
        {
            get { return _cameraViewManager; }
        }


        public List<CameraSource> Sources
        {
            get { return _camera_sources; }
        }

        /// <summary>
        /// Callers can lock on this object. Within this class, only `SwapPositions` takes it.
        /// </summary>
        public object Sync { get; set; } = new object();

        public int Rows { get; set; }
        public int Columns { get; set; } = 2;

        public string DragStartElement { get; set; }
        public string DragStopElement { get; set; }

        /// <summary>
        /// Existing spacers are dropped first, then the list is padded up to Rows × Columns. For
        /// example, 5 sources with 2 per row give 3 rows, a total of 6, and 1 spacer. In single
        /// view the grid is forced to 1×1 and no spacers are added.
        /// </summary>
        public void SetupGrid(int cameras_per_row, bool single_view = false)
        {
            Columns = cameras_per_row;
            _camera_sources.RemoveAll(c => c.CameraID == CameraSource.GetSpacerID());
            Rows = Convert.ToInt32(Math.Ceiling((double)_camera_sources.Count / (double)cameras_per_row));

            int newtot = Rows * cameras_per_row;
            int oldtot = _camera_sources.Count;

            //Special case, single view
            if(single_view)
            {
                Rows = 1;
                Columns = 1;
                newtot = 1;
                oldtot = 1;
            }

            if (newtot > oldtot)
            {
                for (int i = 0; i < newtot - oldtot; i++)
                {
                    AddSpacerSource();
                }
            }
        }

        public void RemoveSource(int index)
        {
            if (_camera_sources.Count > index)
            {
                _camera_sources.RemoveAt(index);
            }
        }

        /// <summary>
        /// With -1 the source is appended and its `Index` set to its position. With an index below
        /// `Count`, the entry at that index is replaced rather than inserted, and `Index` is left
        /// unchanged. Any other index adds nothing. Each added source gets a new element id from
        /// the first 6 characters of a GUID.
        /// </summary>
        public void AddSource(CameraSource source, int index = -1)
        {
            var success = false;
            //Regular add
            if (index == -1)
            {
                _camera_sources.Add(source);
                source.Index = _camera_sources.Count - 1;
                source.ElementID = "cameraelement" + Guid.NewGuid().ToString().Substring(0,6);
                success = true;
            }
            //insert add
            else if (index < _camera_sources.Count)
            {
                _camera_sources[index] = source;

                _camera_sources[index].ElementID = "cameraelement" + Guid.NewGuid().ToString().Substring(0, 6);
                success = true;
            }

            // The default name is applied only when the source was actually stored.
            if (success && string.IsNullOrEmpty(source.Name))
            {
                source.Name = $"Camera";
            }
        }

        /// <summary>
        /// Run this after removals or replacements so each `Index` matches the source's position in
        /// the list again.
        /// </summary>
        public void ReIndexSources()
        {
            for (int i = 0; i < _camera_sources.Count; i++)
            {
                _camera_sources[i].Index = i;
            }
        }

        public void AddSpacerSource()
        {
            var spacersource = new CameraSource(CameraSource.GetSpacerID(), "");
            spacersource.ImageURL = SPACER_SOURCE;
            AddSource(spacersource, -1);
        }

        /// <summary>
        /// An index past the end counts as a spacer, so callers treat a missing tile as empty.
        /// </summary>
        public bool IsSpacer(int index)
        {
            var spacer = true;
            if (HasIndex(index))
            {
                spacer = GetSource(index).CameraID == CameraSource.GetSpacerID();
            }
            return spacer;
        }

        /// <summary>
        /// The sources are found by element id. If either id is unknown, nothing changes. Both
        /// `Index` values are updated to their new positions.
        /// </summary>
        public void SwapPositions(string elementid_1, string elementid_2)
        {
            lock (Sync)
            {
                var source1 = _camera_sources.FirstOrDefault(c => c.ElementID == elementid_1);
                var source2 = _camera_sources.FirstOrDefault(c => c.ElementID == elementid_2);

                if (source1 != null && source2 != null)
                {
                    var index1 = _camera_sources.IndexOf(source1);
                    var index2 = _camera_sources.IndexOf(source2);

                    _camera_sources[index1] = source2;
                    _camera_sources[index2] = source1;
                    _camera_sources[index1].Index = index1;
                    _camera_sources[index2].Index = index2;
                }
            }
        }

        /// <summary>
        /// Spacers are left out, so the pairs record only real cameras, in grid order. Each
        /// non-spacer source must have a connection set.
        /// </summary>
        public List<(string connetionid, int cameraid)> GetPositions()
        {
            List<(string connetionid, int cameraid)> pos = new List<(string connetionid, int cameraid)>();
            for (int i = 0; i < _camera_sources.Count; i++)
            {
                if (!_camera_sources[i].IsSpacer())
                {
                    pos.Add((_camera_sources[i].connection.ID, _camera_sources[i].CameraID));
                }


            }
            return pos;
        }

        /// <summary>
        /// Connections can only be reused from the current sources, so a saved pair whose
        /// connection is not on screen is skipped. The list is rebuilt in the saved order with new
        /// element ids, default names and no spacers. An empty list leaves everything unchanged.
        /// </summary>
        public void SetPositions(List<(string connetionid, int cameraid)> positions)
        {
            if (positions.Count > 0)
            {
                var connectionids = positions.Select(p => p.Item1).Distinct().ToList();
                var connections = _camera_sources.Where(s => s.connection != null && connectionids.Contains(s.connection.ID)).Select(s => s.connection).Distinct().ToList();
                _camera_sources.Clear();
                {

                    for (int i = 0; i < positions.Count; i++)
                    {
                        var connection = connections.FirstOrDefault(c => c.ID == positions[i].Item1);
                        if (connection != null)
                        {
                            var source = new CameraSource(positions[i].Item2);
                            source.connection = connection;
                            AddSource(source, -1);

                        }
                    }
                }

            }
        }

        public void UpdateSourceImageUrl(int index, string url)
        {
            if (index < _camera_sources.Count)
            {
                _camera_sources[index].ImageURL = url;
            }
        }

        /// <summary>
        /// This returns true for any index below `Count`.
        /// </summary>
        public bool HasIndex(int index)
        {
            return index < _camera_sources.Count;
        }

        public CameraSource GetSource(int index)
        {
            CameraSource source = null;
            if (index < _camera_sources.Count)
            {
                source = _camera_sources[index];
            }
            return source;
        }

        public CameraSource GetSourceFromElementID(string elementid)
        {
            return _camera_sources.FirstOrDefault(s => s.ElementID == elementid);
        }

        /// <summary>
        /// This reads the height of the element `cameraimage_{index}` through JavaScript.
        /// </summary>
        public async Task<double> GetSourceHeight(JavascriptHelper JSHelper, int index, double default_value = -1)
        {
            return await JSHelper.GetElementHeight($"cameraimage_{index}");
        }
    }
}
