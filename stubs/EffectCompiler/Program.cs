// Stand-in for MonoGame's effect compiler (mgfxc, which needs Windows): EffectCompiler in.fx out.xnb
// makes the OpenGL effect that Content.Load<Effect> reads, from only the HLSL this project's files use.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

string source = Regex.Replace(File.ReadAllText(args[0]), @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
var pass = Regex.Match(source, @"technique\s+(\w+)\s*\{\s*pass\s+(\w+)\s*\{\s*PixelShader\s*=\s*compile\s+\w+\s+(\w+)\s*\(\s*\)\s*;\s*\}\s*\}");
var function = Regex.Match(source, @"float4\s+" + pass.Groups[3].Value + @"\s*\(([^)]*)\)\s*:\s*COLOR0\s*\{");
if (!pass.Success || !function.Success)
{
    Console.Error.WriteLine($"{args[0]}: error: no technique with one pass running a float4 pixel shader");
    return 1;
}
int bodyStart = function.Index + function.Length, end = bodyStart;
for (int depth = 1; depth > 0; end++)
    depth += source[end] == '{' ? 1 : source[end] == '}' ? -1 : 0;
string globals = source.Substring(0, function.Index);
var parameters = Regex.Matches(globals, @"\b(texture|float[234]?)\s+(\w+)\s*;")
    .Select(m => (Type: m.Groups[1].Value, Name: m.Groups[2].Value)).ToList();
var samplers = Regex.Matches(globals, @"\bsampler\s+(\w+)\s*=\s*sampler_state\s*\{\s*Texture\s*=\s*<(\w+)>\s*;\s*\}")
    .Select(m => (Name: m.Groups[1].Value, Texture: m.Groups[2].Value)).ToList();
var constants = parameters.Where(p => p.Type != "texture").ToList();
int Size(string type) => type == "float" ? 1 : type[5] - '0';
string Glsl(string hlsl) => Regex.Replace(Regex.Replace(hlsl, @"\bfloat([234])\b", "vec$1"), @"\btex2D\b", "texture2D");

var glsl = new StringBuilder();
if (constants.Count > 0)
    glsl.Append($"uniform vec4 ps_uniforms_vec4[{constants.Count}];\n");
for (int k = 0; k < constants.Count; k++)
    glsl.Append($"#define {constants[k].Name} ps_uniforms_vec4[{k}].{"xyzw".Substring(0, Size(constants[k].Type))}\n");
foreach (var sampler in samplers)
    glsl.Append($"uniform sampler2D {sampler.Name};\n");
glsl.Append("varying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n");
foreach (Match input in Regex.Matches(function.Groups[1].Value, @"(float[234]?)\s+(\w+)\s*:\s*(COLOR0|TEXCOORD0)"))
    glsl.Append($"    {Glsl(input.Groups[1].Value)} {input.Groups[2].Value} = " + (input.Groups[3].Value == "COLOR0"
        ? "vFrontColor" : "vTexCoord0") + (input.Groups[1].Value == "float4" ? "" : ".xy") + ";\n");
string body = source.Substring(bodyStart, end - 1 - bodyStart);
glsl.Append(Glsl(Regex.Replace(body, @"\breturn\s+([^;]+);", "{ gl_FragColor = $1; return; }"))).Append("}\n");

var effect = new MemoryStream();
var writer = new BinaryWriter(effect);
void Write(params object[] values)
{
    foreach (object value in values)
        switch (value)
        {
            case int number: writer.Write(number); break;
            case short number: writer.Write(number); break;
            case float number: writer.Write(number); break;
            case byte number: writer.Write(number); break;
            case bool flag: writer.Write(flag); break;
            case string text: writer.Write(text); break; // 7-bit length, then UTF-8
            case byte[] bytes: writer.Write(bytes); break;
        }
}

// Each constant takes one vec4 of a buffer that MonoGame uploads to the uniform of the buffer's name.
Write(constants.Count > 0 ? 1 : 0);
if (constants.Count > 0)
    Write("ps_uniforms_vec4", (short)(16 * constants.Count), constants.Count);
for (int k = 0; k < constants.Count; k++)
    Write(parameters.IndexOf(constants[k]), (short)(16 * k));
byte[] code = Encoding.ASCII.GetBytes(glsl.ToString());
Write(1, false, code.Length, code, (byte)samplers.Count); // one shader: the pixel shader
// Samplers take texture slots in the order they are declared; SpriteBatch puts the sprite in slot 0.
for (int slot = 0; slot < samplers.Count; slot++) // 2D, texture slot, sampler slot, no state
    Write((byte)0, (byte)slot, (byte)slot, false, samplers[slot].Name,
        (byte)parameters.FindIndex(p => p.Name == samplers[slot].Texture));
Write(constants.Count > 0 ? new byte[] { 1, 0, 0 } : new byte[] { 0, 0 }); // constant buffers, attributes
Write(parameters.Count);
foreach (var parameter in parameters)
{
    bool texture = parameter.Type == "texture";
    int size = texture ? 0 : Size(parameter.Type);
    // class, type, name, semantic, annotations, rows, columns, elements, struct members, start values
    Write((byte)(texture ? 3 : size == 1 ? 0 : 1), (byte)(texture ? 7 : 3), parameter.Name, "", 0,
        (byte)(texture ? 0 : 1), (byte)size, 0, 0);
    for (int i = 0; i < size; i++)
        Write(0f);
}
// One technique of one pass, no annotations, SpriteBatch's vertex shader, no states.
Write(1, pass.Groups[1].Value, 0, 1, pass.Groups[2].Value, 0, -1, 0, false, false, false);
Write(Encoding.ASCII.GetBytes("MGFX"));

byte[] mgfx = effect.ToArray();
effect = new MemoryStream();
writer = new BinaryWriter(effect);
// Platform, version, flags, size (written last), one reader, no shared resources, the object's reader.
Write(Encoding.ASCII.GetBytes("XNBd"), (byte)5, (byte)0, 0, (byte)1, "Microsoft.Xna.Framework.Content.EffectReader", 0,
    (byte)0, (byte)1, 10 + mgfx.Length);
// The MGFX header: version 10, OpenGL, and a key by which MonoGame caches each effect.
Write(Encoding.ASCII.GetBytes("MGFX"), (byte)10, (byte)0, BitConverter.ToInt32(SHA256.HashData(mgfx)), mgfx);
writer.Seek(6, SeekOrigin.Begin);
Write((int)effect.Length);
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
File.WriteAllBytes(args[1], effect.ToArray());
return 0;
