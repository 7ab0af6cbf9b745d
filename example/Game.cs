// The engine's and the scene's part: builds the scene of ../shared/JOBS.md and plays it from the commands typed on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityStandardAssets.Characters.FirstPerson;
using Object = UnityEngine.Object;

// Builds a terrain world, a digging player and a post-processing volume, then drives them from
// text commands. The constructor fills each object's components while it is inactive, links them
// through shared references (the ground mask, the hit-point, dig-block and torch objects, the
// player transform) and activates them at the end. Run reads one line at a time, and Execute picks
// a command by its first word and word count. A command changes player, input or world state,
// advances frames, or prints a report through Show; a line that matches no command is echoed back
// as not understood.
new Game().Run(Console.In, Console.Out);

public class Game
{
	/// <summary>
	/// The area prefab is put on this layer, and the mask 1 &lt;&lt; 8 = 256 built from it is
	/// handed to both the digger and the post-process control.
	/// </summary>
	const int GroundLayer = 8;
	static readonly string[] Settings = { "isoLevel", "noiseScale", "noiseAmplitude", "playerSight", "useJobs" };
	static readonly Dictionary<string, KeyCode> Keys = new()
	{
		["mouse0"] = KeyCode.Mouse0, ["mouse1"] = KeyCode.Mouse1, ["leftshift"] = KeyCode.LeftShift, ["t"] = KeyCode.T, ["f"] = KeyCode.F
	};

	public readonly WorldManager world;
	public readonly Transform player;
	public readonly FirstPersonController controller;
	public readonly GameObject hitPoint, digBlock, handTorch;
	public readonly DepthOfField depthOfField;

	// an empty scene, then the scene's objects, each filled in while inactive and then activated
	public Game()
	{
		// With the invariant culture, float parsing and the 0.00 formats always use a dot, so
		// "1.5" reads as 1.5 on any machine.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		Engine.Reset();
		// A fixed step of 1/60 s per frame; nothing else here changes it.
		Time.deltaTime = 1 / 60f;
		LayerMask ground = new LayerMask { value = 1 << GroundLayer };
		hitPoint = new GameObject("HitPoint");
		digBlock = new GameObject("DigBlock");

		GameObject areaPrefab = new GameObject("MCArea", true) { layer = GroundLayer };
		areaPrefab.AddComponent<MeshRenderer>().materials = new[] { new Material() };
		areaPrefab.AddComponent<MeshFilter>();
		areaPrefab.AddComponent<MeshCollider>();
		areaPrefab.AddComponent<MCArea>();
		GameObject torchPrefab = new GameObject("Torch", true);
		torchPrefab.AddComponent<MeshRenderer>();

		GameObject playerGO = Inactive("Player");
		player = playerGO.transform;
		// Starts above the middle of a 16-wide area (x = z = 8), looking straight down.
		player.position = new Vector3(8, 20, 8);
		player.forward = new Vector3(0, -1, 0);
		controller = playerGO.AddComponent<FirstPersonController>();
		// With zero gravity the player stays wherever an at command puts it; show prints this
		// multiplier.
		controller.m_GravityMultiplier = 0;
		handTorch = new GameObject("HandTorch");
		DiggerPlayer digger = playerGO.AddComponent<DiggerPlayer>();
		digger.groundLayer = ground;
		digger.hitPointGO = hitPoint;
		digger.digBlockGO = digBlock;
		digger.torchPrefab = torchPrefab;
		digger.torchSelf = handTorch;

		GameObject worldGO = Inactive("World");
		world = worldGO.AddComponent<WorldManager>();
		world.areaSize = new int3(16, 16, 16);
		world.isoLevel = 0.5f;
		world.playerSight = 1;
		world.noiseScale = 1;
		world.noiseAmplitude = 0.5f;
		world.useJobs = true;
		world.mcAreaPrefab = areaPrefab;
		world.player = player;

		GameObject volumeGO = Inactive("PostProcessing");
		Volume volume = volumeGO.AddComponent<Volume>();
		volume.profile = new VolumeProfile();
		depthOfField = volume.profile.Add<DepthOfField>();
		PostProcessControl postProcess = volumeGO.AddComponent<PostProcessControl>();
		postProcess.groundLayer = ground;
		postProcess.playerTransform = player;

		worldGO.SetActive(true);
		playerGO.SetActive(true);
		volumeGO.SetActive(true);
	}

	static GameObject Inactive(string name)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		return go;
	}

	public void Run(TextReader input, TextWriter output)
	{
		// Reads until ReadLine returns null at the end of input; blank lines split into no words
		// and are reported as not understood.
		for (string line; (line = input.ReadLine()) != null;)
		{
			if (!Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), output))
			{
				output.WriteLine("not understood: " + line);
			}
		}
	}

	bool Execute(string[] words, TextWriter output)
	{
		// Matching on the word count as well rejects short or long forms: "at 1 2" has three words
		// and falls through to false.
		switch (words.FirstOrDefault(), words.Length)
		{
			// A negative count runs no frames but still counts as understood.
			case ("frames", 2) when int.TryParse(words[1], out int frames):
				for (int i = 0; i < frames; i++)
				{
					Engine.RunFrame();
				}
				return true;
			case ("at", 4) when Vector(words, out Vector3 position):
				player.position = position;
				return true;
			case ("look", 4) when Vector(words, out Vector3 direction):
				// A zero direction normalises to the zero vector.
				player.forward = direction.normalized;
				return true;
			case ("hold" or "release", 2) when Keys.TryGetValue(words[1], out KeyCode key):
				Input.SetKey(key, words[0] == "hold");
				return true;
			// Only the listed public WorldManager fields can be set. Convert.ChangeType parses by
			// the field's type, so "set useJobs false" stores a bool, while "set isoLevel abc"
			// throws FormatException and the line is reported as not understood.
			case ("set", 3) when Settings.Contains(words[1]):
				FieldInfo field = typeof(WorldManager).GetField(words[1]);
				try
				{
					field.SetValue(world, Convert.ChangeType(words[2], field.FieldType));
				}
				catch (Exception e) when (e is FormatException || e is OverflowException)
				{
					return false;
				}
				// Lets the world react to the new value through its OnValidate method.
				world.gameObject.SendMessage("OnValidate");
				return true;
			case ("show", 1):
				Show(output);
				return true;
		}
		return false;
	}

	static bool Vector(string[] words, out Vector3 v)
	{
		// The non-short-circuit & runs all three parses, so every component of v is assigned; the
		// result is true only if each one parsed.
		return float.TryParse(words[1], out v.x) & float.TryParse(words[2], out v.y) & float.TryParse(words[3], out v.z);
	}

	void Show(TextWriter output)
	{
		// Inactive areas are included, so an area that is no longer active still counts as kept.
		MCArea[] areas = Object.FindObjectsOfType<MCArea>(true);
		// Vertex and triangle totals come only from active areas that have a mesh.
		Mesh[] meshes = areas.Where(a => a.gameObject.activeSelf)
			.Select(a => a.GetComponent<MeshFilter>().sharedMesh).Where(m => m != null).ToArray();
		GameObject[] torches = Object.FindObjectsOfType<MeshRenderer>(true).Select(r => r.gameObject).Where(go => go.name == "Torch").ToArray();

		output.WriteLine($"player {Format(player.position)} gravity {controller.m_GravityMultiplier} jump {controller.m_Jump}");
		output.WriteLine($"areas active {areas.Count(a => a.gameObject.activeSelf)} kept {areas.Count(a => !a.gameObject.activeSelf)}"
			+ $" vertices {meshes.Sum(m => m.vertices.Length)} triangles {meshes.Sum(m => m.triangles.Length / 3)}");
		output.WriteLine(hitPoint.activeSelf
			? $"hit point {Format(hitPoint.transform.position)} density {world.GetBlockDensity((int3)math.round(hitPoint.transform.position)):0.000}"
			: "hit point hidden");
		output.WriteLine(digBlock.activeSelf ? $"dig block {Format(digBlock.transform.position)}" : "dig block hidden");
		output.WriteLine($"torches placed {torches.Length} shown {torches.Count(t => t.activeSelf)} hand torch {(handTorch.activeSelf ? "on" : "off")}");
		output.WriteLine($"focus distance {depthOfField.focusDistance.value:0.00}");
	}

	/// <summary>
	/// Two decimals per axis, e.g. (8.00, 20.00, 8.00).
	/// </summary>
	static string Format(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";
}
