/*
 * Holds the settings of one terrain conversion as public fields: the chunk grid, the vertex grid
 * of each chunk, texture sampling, the alpha source and the sampling type. The three helpers
 * derive sizes from the four counts alone, so their figures mean something only once those counts
 * are set. The copy constructor repeats every field.
 */
namespace VacuumShaders.FlatMeshGenerator {
    /// <summary>
    /// Options of one terrain conversion. The vertex counts are per chunk side, so 3 × 3 vertices
    /// give 2 × 2 cells, 8 triangles and 24 flat vertices in each chunk.
    /// </summary>
    public class FlatTerrainOptions {

        public enum ALPHA {
            TextureAlpha,
            TextureAlphaInvert,
            One,
            Zero
        }

        public enum SAMPLING_TYPE {
            Hard,
            Smooth
        }

        public int chunkCountHorizontal;
        public int chunkCountVertical;
        public int vertexCountHorizontal;
        public int vertexCountVertical;

        public bool useMipmap;
        public float mipmapBias;
        public bool useBlur;
        public int blurAmount;
        public int blurDownSample;

        public ALPHA alpha;
        public SAMPLING_TYPE samplingType;


        public FlatTerrainOptions() {
        }

        public FlatTerrainOptions(FlatTerrainOptions _other) {
            chunkCountHorizontal = _other.chunkCountHorizontal;
            chunkCountVertical = _other.chunkCountVertical;
            vertexCountHorizontal = _other.vertexCountHorizontal;
            vertexCountVertical = _other.vertexCountVertical;

            useMipmap = _other.useMipmap;
            mipmapBias = _other.mipmapBias;
            useBlur = _other.useBlur;
            blurAmount = _other.blurAmount;
            blurDownSample = _other.blurDownSample;

            alpha = _other.alpha;
            samplingType = _other.samplingType;
        }

        /// <summary>
        /// 2 × 2 chunks give 4 chunks.
        /// </summary>
        public int GetChunkCount() {
            return chunkCountHorizontal * chunkCountVertical;
        }

        /// <summary>
        /// Each grid cell of a chunk holds two triangles, so 5 × 5 vertices give 4 · 4 · 2 = 32. A
        /// side of only 1 vertex gives 0.
        /// </summary>
        public int GetTriangleCountPerChunk() {
            return (vertexCountHorizontal - 1) * (vertexCountVertical - 1) * 2;
        }

        // Flat shading gives every triangle its own three vertices.
        public int GetVertexCountPerChunk() {
            // 32 triangles give 96 vertices.
            return GetTriangleCountPerChunk() * 3;
        }
    }
}
