using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace evmevo
{
	// Drives ElvoTix as a game's scripts would, and does the engine's part (audio and render threads).
	internal static class Example
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void RenderEvent(int eventId);

		// The library holds these delegates: they live in static fields.
		private static readonly ElvoTix.OnLogMessage onLog = (userData, level, msg) => Console.WriteLine("log " + level + ": " + msg);
		private static readonly ElvoTix.OnMessage onMessage = (userData, msg) => Console.WriteLine("message: " + msg);
		private static readonly ElvoTix.OnMessageEvent onMessageEvent = userData => Console.WriteLine("message event");
		private static readonly ElvoTix.OnTextureInit onInit = (userData, id, token) => Console.WriteLine("init: id " + id + ", token " + token);
		private static readonly ElvoTix.OnTextureUpdated onUpdate = (userData, id, token) => Console.WriteLine("update: id " + id + ", token " + token);
		private static readonly ElvoTix.OnTextureImpression onImpression = (userData, id, token) => Console.WriteLine("impression: id " + id + ", token " + token);
		private static readonly ElvoTix.OnTexturePlacementProgress onPlacement = (userData, id, token, fullness) => Console.WriteLine("placement progress: id " + id + ", " + fullness);
		private static readonly ElvoTix.OnTexturePlaybackInfo onPlaybackInfo = (userData, msg) => Console.WriteLine("playback info: " + msg);
		private static readonly ElvoTix.OnTexturePlaybackProgress onPlaybackProgress = (userData, id, token, fullness) => Console.WriteLine("playback progress: id " + id + ", " + fullness);
		private static readonly ElvoTix.OnTexturePlaybackComplete onPlaybackComplete = (userData, id, token) => Console.WriteLine("playback complete: id " + id);
		private static readonly ElvoTix.OnTextureAuditColorDelegate onAuditColor = (userData, id, token, timePos, normX, normY, color) =>
			Console.WriteLine("audit color: id " + id + ", " + timePos + " s, (" + normX + ", " + normY + "), 0x" + color.ToString("X8"));
		private static readonly ElvoTix.OnUriSchemaHookDelegate onUri = (userData, isPost, uri, body) => Console.WriteLine("uri hook: " + uri + (isPost ? " " + body : ""));

		private static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- APP_ID APP_KEY MEDIA_FILE");
				return 2;
			}

			ElvoTix.RegisterLogCallback(onLog, IntPtr.Zero);
			ElvoTix.RegisterMessageCallback(onMessage, IntPtr.Zero);
			ElvoTix.RegisterMessageEventCallback(onMessageEvent, IntPtr.Zero);
			ElvoTix.RegisterTextureInitCallback(onInit, IntPtr.Zero);
			ElvoTix.RegisterTextureUpdateCallback(onUpdate, IntPtr.Zero);
			ElvoTix.RegisterTextureImpressionCallback(onImpression, IntPtr.Zero);
			ElvoTix.RegisterTexturePlacementProgressCallback(onPlacement, IntPtr.Zero);
			ElvoTix.RegisterTexturePlaybackInfoCallback(onPlaybackInfo, IntPtr.Zero);
			ElvoTix.RegisterTexturePlaybackProgressCallback(onPlaybackProgress, IntPtr.Zero);
			ElvoTix.RegisterTexturePlaybackCompleteCallback(onPlaybackComplete, IntPtr.Zero);
			ElvoTix.RegisterTextureAuditColorCallback(onAuditColor, IntPtr.Zero);
			ElvoTix.RegisterUriSchemaHook("example", onUri, IntPtr.Zero);

			ElvoTix.SetLogLevel(0);
			ElvoTix.Initialize(args[0], args[1]);
			Console.WriteLine("version: " + ElvoTix.GetVersionFloat());

			// a texture instance plays the media; the audio thread pulls its samples
			int id = ElvoTix.TextureCreateInstance("example", "demo", 0, 1f, 1f, false, 48000, 0, 0);
			ElvoTix.TexturePlayFile(id, args[2], false, false);
			IntPtr audio = Marshal.AllocHGlobal(256 * sizeof(float));
			int buffers = 0;
			while (ElvoTix.TextureFillAudioBuffers(id, audio, 256, 48000, 2))
				buffers++;
			Marshal.FreeHGlobal(audio);
			Console.WriteLine("audio buffers: " + buffers);

			// one 2x2 RGBA frame, drawn into a native texture on the render thread
			byte[] frame = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 255 };
			GCHandle pixels = GCHandle.Alloc(frame, GCHandleType.Pinned);
			ElvoTix.TextureUpdateData(id, pixels.AddrOfPinnedObject(), 2, 2);
			pixels.Free();
			int creation = ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_PrepareTextureCreationParams(id, 2, 2);
			OnRenderThread(ElvoTix.Evmevo___Texture_NativeRenderer_GetCreatorCallback(), creation);
			IntPtr texture = ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_GetNativeResource(creation);
			int render = ElvoTix.TextureNativeRendererGetRenderID(id, texture, 2, 2, IntPtr.Zero, 0);
			OnRenderThread(ElvoTix.GetRenderCallback("Metal", IntPtr.Zero), render);
			Console.WriteLine("first pixel: " + Marshal.ReadByte(texture, 0) + " " + Marshal.ReadByte(texture, 1) + " " + Marshal.ReadByte(texture, 2) + " " + Marshal.ReadByte(texture, 3));
			OnRenderThread(ElvoTix.Evmevo___Texture_NativeRenderer_GetDestroyerCallback(), ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_PrepareTextureDeletionParams(texture));

			ElvoTix.TextureSetVisibility(id, true);
			ElvoTix.Interact(id, "example:click", new Vector2(0.25f, 0.75f), 0);
			ElvoTix.MetricUpdate("plays", 1);
			Console.WriteLine("plays: " + ElvoTix.MetricGet("plays"));
			ElvoTix.Entrypoint("main");
			Console.WriteLine("messages: " + ElvoTix.GetMessages());

			ElvoTix.TextureRemoveInstance(id);
			ElvoTix.ApplicationQuit();
			ElvoTix.Uninitialize();
			return 0;
		}

		// As the engine's render thread runs an event that the library has prepared.
		private static void OnRenderThread(IntPtr callback, int eventId)
		{
			Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback)(eventId);
		}
	}
}
