// Stand-in for the Unity engine's terrain (UnityEngine is not served by any registry and is not
// rebuilt here): a heightmap and splat maps that are stored and sampled for real.
namespace UnityEngine {
    public class SplatPrototype {
        public Texture2D texture;
        public Vector2 tileSize = new Vector2(15, 15);
        public Vector2 tileOffset = Vector2.zero;
    }

    public class TerrainData : Object {
        // Indexed [y, x] and [y, x, layer], as SetHeights and SetAlphamaps take them.
        float[,] heights = new float[1, 1];
        float[,,] alphamaps = new float[1, 1, 0];

        public Vector3 size { get; set; } = Vector3.one;
        public SplatPrototype[] splatPrototypes { get; set; } = new SplatPrototype[0];

        public int heightmapResolution {
            get { return heights.GetLength(0); }
            set { heights = new float[value, value]; }
        }

        public int alphamapResolution {
            get { return alphamaps.GetLength(0); }
            set { alphamaps = new float[value, value, splatPrototypes.Length]; }
        }

        public int alphamapWidth { get { return alphamaps.GetLength(1); } }
        public int alphamapHeight { get { return alphamaps.GetLength(0); } }

        public void SetHeights(int xBase, int yBase, float[,] values) {
            for(int y = 0; y < values.GetLength(0); y++)
                for(int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + y, xBase + x] = values[y, x];
        }

        // The map's layer count becomes the terrain's.
        public void SetAlphamaps(int x, int y, float[,,] map) {
            if(alphamaps.GetLength(2) != map.GetLength(2))
                alphamaps = new float[alphamapHeight, alphamapWidth, map.GetLength(2)];
            for(int j = 0; j < map.GetLength(0); j++)
                for(int i = 0; i < map.GetLength(1); i++)
                    for(int l = 0; l < map.GetLength(2); l++)
                        alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        // Returns [height, width, layer] weights for one layer per splat prototype.
        public float[,,] GetAlphamaps(int x, int y, int width, int height) {
            int _layers = splatPrototypes.Length;
            float[,,] _result = new float[height, width, _layers];
            for(int j = 0; j < height; j++)
                for(int i = 0; i < width; i++)
                    for(int l = 0; l < _layers && l < alphamaps.GetLength(2); l++)
                        _result[j, i, l] = alphamaps[y + j, x + i, l];
            return _result;
        }

        // Bilinear height at a fraction (u, v) of the terrain, from 0 to 1.
        internal float Height(float u, float v) {
            int _last = heightmapResolution - 1;
            float _x = Mathf.Clamp01(u) * _last;
            float _y = Mathf.Clamp01(v) * _last;
            int _x0 = (int)_x;
            int _y0 = (int)_y;
            int _x1 = System.Math.Min(_x0 + 1, _last);
            int _y1 = System.Math.Min(_y0 + 1, _last);
            float _bottom = Mathf.Lerp(heights[_y0, _x0], heights[_y0, _x1], _x - _x0);
            float _top = Mathf.Lerp(heights[_y1, _x0], heights[_y1, _x1], _x - _x0);
            return Mathf.Lerp(_bottom, _top, _y - _y0);
        }
    }

    public class Terrain : Component {
        public TerrainData terrainData { get; set; }

        // The heightmap's height under a world position, relative to the terrain, in world units.
        public float SampleHeight(Vector3 worldPosition) {
            Vector3 _local = worldPosition - transform.position;
            return terrainData.Height(_local.x / terrainData.size.x, _local.z / terrainData.size.z) * terrainData.size.y;
        }
    }
}
