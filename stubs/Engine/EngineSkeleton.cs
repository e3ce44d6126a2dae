namespace UnityEngine {
public class Renderer : Component {} public class SkinnedMeshRenderer : Renderer {} public class MeshRenderer : Renderer {} public class LineRenderer : Renderer {} public class TrailRenderer : Renderer {} public class ParticleSystemRenderer : Renderer {}
public class ParticleSystem : Component { public struct MinMaxGradient {} } public enum ParticleSystemScalingMode { Hierarchy, Local, Shape } public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
public class Material : Object {} public class MaterialPropertyBlock {} public class Mesh : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class Sprite : Object {} public class TextAsset : Object {}
public class Animator : Behaviour {} public class Light : Behaviour {} public class Camera : Behaviour {} 
public class AssetBundle : Object {} public class Gradient {} public struct GradientColorKey {} public struct GradientAlphaKey {} public class AnimationCurve {} public struct Keyframe {}

public enum TextureFormat { RGBA32 = 4 } public enum TextureWrapMode { Repeat, Clamp } public enum FilterMode { Point, Bilinear, Trilinear }
public static class ImageConversion {} public class LODGroup : Component {}
}
namespace UnityEngine.UI { public class Image : UnityEngine.Behaviour {} }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 } }
