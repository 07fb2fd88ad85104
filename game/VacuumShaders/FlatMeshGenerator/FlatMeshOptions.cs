/*
 * Holds the settings of one mesh conversion as public fields that callers set one at a time: a
 * tint colour name, two texture slots each with mipmap and blur settings, a blend mode for the
 * second texture, an alpha source, a sampling type and whether sub-materials are merged. Nothing
 * here checks or uses the values, and the three enums only name the choices. The copy constructor
 * is the one place that lists every field, so a field added to the class has to be added there too
 * or copies will lose it.
 */
namespace VacuumShaders.FlatMeshGenerator {
    /// <summary>
    /// Options of one mesh conversion. Empty property names switch the tint colour and the
    /// textures off.
    /// </summary>
    public class FlatMeshOptions {

        public enum ALPHA {
            One,
            Zero,
            MainTextureAlpha,
            MainTextureAlphaInvert,
            SeconTextureAlpha,
            SeconTextureAlphaInvert,
            BlendAdd,
            BlendMultiply,
            BlendDecal,
            VertexAlpha,
            VertexAlphaInvert
        }

        public enum BLEND_TYPE {
            Add,
            Multiply,
            Decal,
            Detail,
            MainTextureAlpha,
            MainTextureAlphaInvert,
            SecondTextureAlpha,
            SecondTextureAlphaInvert,
            VertexColorAlpha,
            VertexColorAlphaInvert
        }

        public enum SAMPLING_TYPE {
            Hard,
            Smooth
        }

        public string colorName;

        public string texture_1_Name;
        public bool texture_1_useMipmap;
        public float texture_1_mipmapBias;
        public bool texture_1_useBlur;
        public int texture_1_blurAmount;
        public int texture_1_blurDownSample;

        public string texture_2_Name;
        public bool texture_2_useMipmap;
        public float texture_2_mipmapBias;
        public bool texture_2_useBlur;
        public int texture_2_blurAmount;
        public int texture_2_blurDownSample;
        public BLEND_TYPE texture_2_blendType;

        public bool includeVertexColor;
        public ALPHA alpha;
        public SAMPLING_TYPE samplingType;
        public bool mergeSubMaterials;


        /// <summary>
        /// Leaves every field at its default: null names, false flags, zero numbers and the first
        /// value of each enum, that is ALPHA.One, BLEND_TYPE.Add and SAMPLING_TYPE.Hard.
        /// </summary>
        public FlatMeshOptions() {
        }

        /// <summary>
        /// Copies all twenty fields, so later changes to either object do not reach the other. A
        /// null _other throws NullReferenceException at the first line.
        /// </summary>
        public FlatMeshOptions(FlatMeshOptions _other) {
            colorName = _other.colorName;

            texture_1_Name = _other.texture_1_Name;
            texture_1_useMipmap = _other.texture_1_useMipmap;
            texture_1_mipmapBias = _other.texture_1_mipmapBias;
            texture_1_useBlur = _other.texture_1_useBlur;
            texture_1_blurAmount = _other.texture_1_blurAmount;
            texture_1_blurDownSample = _other.texture_1_blurDownSample;

            texture_2_Name = _other.texture_2_Name;
            texture_2_useMipmap = _other.texture_2_useMipmap;
            texture_2_mipmapBias = _other.texture_2_mipmapBias;
            texture_2_useBlur = _other.texture_2_useBlur;
            texture_2_blurAmount = _other.texture_2_blurAmount;
            texture_2_blurDownSample = _other.texture_2_blurDownSample;
            texture_2_blendType = _other.texture_2_blendType;

            includeVertexColor = _other.includeVertexColor;
            alpha = _other.alpha;
            samplingType = _other.samplingType;
            mergeSubMaterials = _other.mergeSubMaterials;
        }
    }
}
