using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

// The native library is one process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evmevo
{
	public class ElvoTixTests
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void RenderEvent(int eventId);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void UpdateEvent(int eventId, IntPtr data);

		// What the callbacks received, a line each; the library holds the delegates, so they are static.
		private static readonly List<string> seen = new List<string>();
		private static void See(params object[] parts) => seen.Add(string.Join(" ", parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture))));
		private static readonly ElvoTix.OnLogMessage onLog = (userData, level, msg) => See("log", level, msg);
		private static readonly ElvoTix.OnMessage onMessage = (userData, msg) => See("message", msg);
		private static readonly ElvoTix.OnMessageEvent onMessageEvent = userData => See("message event");
		private static readonly ElvoTix.OnTextureInit onInit = (userData, id, token) => See("init", id, token);
		private static readonly ElvoTix.OnTextureUpdated onUpdate = (userData, id, token) => See("update", id, token);
		private static readonly ElvoTix.OnTextureImpression onImpression = (userData, id, token) => See("impression", id, token);
		private static readonly ElvoTix.OnTexturePlacementProgress onPlacement = (userData, id, token, fullness) => See("placement", id, token, fullness);
		private static readonly ElvoTix.OnTexturePlaybackInfo onPlaybackInfo = (userData, msg) => See("playback info", msg);
		private static readonly ElvoTix.OnTexturePlaybackProgress onPlaybackProgress = (userData, id, token, fullness) => See("progress", id, token, fullness);
		private static readonly ElvoTix.OnTexturePlaybackComplete onPlaybackComplete = (userData, id, token) => See("complete", id, token);
		private static readonly ElvoTix.OnTextureAuditColorDelegate onAuditColor = (userData, id, token, timePos, normX, normY, color) => See("audit", id, token, timePos, normX, normY, color);
		private static readonly ElvoTix.OnUriSchemaHookDelegate onUri = (userData, isPost, uri, body) => See("uri", userData, isPost, uri, body);
		private static readonly ElvoTix.OnCustomTextureUpdateCallback onCustom = (userData, texture, width, height, data, size) => See("custom", userData, texture, width, height, Marshal.ReadByte(data, size - 1));

		public ElvoTixTests()
		{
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
			ElvoTix.AssignCustomTextureHandler(null, IntPtr.Zero);
			ElvoTix.SetLogLevel(0);
			ElvoTix.GetMessages();
			ElvoTix.Uninitialize();
			seen.Clear();
		}

		private static int CreateInstance()
		{
			int id = ElvoTix.TextureCreateInstance("channel", "tags", 0, 1, 1, false, 4, 0, 0);
			seen.Clear();
			return id;
		}

		[Fact]
		public void StartStopAndLogging()
		{
			ElvoTix.Initialize("app-1", "key-1");
			Assert.Equal(new[] { "log 0 Evmevo_Initialize appId=app-1 appKey=key-1 isDevelopment=0" }, seen);
			Assert.Equal(0.1f, ElvoTix.GetVersionFloat());
			int id = CreateInstance();
			ElvoTix.Uninitialize();
			ElvoTix.SetLogLevel(3);
			seen.Clear();
			Assert.False(ElvoTix.TextureRemoveInstance(id));
			ElvoTix.Initialize("app-1", "");
			Assert.Equal(new[] { "log 3 Evmevo__Texture_RemoveInstance: unknown instance id " + id, "log 3 Evmevo_Initialize: appId and appKey must not be empty" }, seen);
		}

		[Fact]
		public void AppStateAndConsentReachTheLibrary()
		{
			ElvoTix.ApplicationActive(true);
			ElvoTix.SetGDPRConsent(false, "consent-1");
			ElvoTix.SetDeveloperKey("dev-1");
			ElvoTix.ApplicationQuit();
			Assert.Equal(new[] { "log 0 Evmevo_ApplicationActive isActive=1", "log 0 Evmevo_SetGDPRConsent isAllowed=0 consentString=consent-1",
				"log 0 Evmevo_SetDeveloperKey devkey=dev-1", "log 0 Evmevo_ApplicationQuit" }, seen);
		}

		[Fact]
		public void CampaignMessages()
		{
			ElvoTix.Entrypoint("main");
			ElvoTix.Sync();
			Assert.Equal(new[] { "message entrypoint main", "message event", "message sync", "message event" }, seen);
			Assert.Equal("entrypoint main\nsync", ElvoTix.GetMessages());
			Assert.Null(ElvoTix.GetMessages());
		}

		[Fact]
		public void Metrics()
		{
			Assert.Equal(2f, ElvoTix.MetricSet("score", 2, 0));
			Assert.Equal(5f, ElvoTix.MetricUpdate("score", 3));
			Assert.Equal(5f, ElvoTix.MetricGet("score"));
			Assert.True(ElvoTix.MetricKeyExists("score"));
			ElvoTix.MetricSetS("name", "ab", 0);
			ElvoTix.MetricSetS("name", "cd", 1);
			Assert.Equal("abcd", ElvoTix.MetricGetS("name"));
			Assert.Equal("", ElvoTix.MetricGetS("unknown"));

			Assert.Equal(7f, ElvoTix.SystemMetricSet("system", 7, 0));
			ElvoTix.SystemMetricSetS("system", "s", 0);
			Assert.Equal(7f, ElvoTix.SystemMetricGet("system"));
			Assert.Equal("s", ElvoTix.SystemMetricGetS("system"));
			Assert.False(ElvoTix.MetricKeyExists("system"));
			Assert.Equal("", ElvoTix.MetricGetS("system"));

			ElvoTix.HashedMetricSetS("email", "me@example.com", 0);
			Assert.Matches("^[0-9a-f]{16}$", ElvoTix.MetricGetS("email"));
		}

		[Fact]
		public void TextureInstances()
		{
			int id = ElvoTix.TextureCreateInstance("channel", "tags", 3, 1.5f, 2, true, 48000, -5, 7);
			Assert.Equal(new[] { "log 0 Evmevo__Texture_CreateInstanceForTexture channelName=channel channelTags=tags permissions=3 meshWidth=1.5 meshHeight=2 "
				+ "shrinksToFit=1 audioSampleRate=48000 forceWidth=0 forceHeight=7", "init " + id + " 1" }, seen);
			Assert.True(ElvoTix.TextureResetTags(id, "other"));
			Assert.True(ElvoTix.TextureResetPermissions(id, 1));
			ElvoTix.TextureSetMaximized(id);
			ElvoTix.TextureResync(id);
			Assert.Equal(new[] { "log 0 Evmevo__Texture_SetMaximized id=" + id, "update " + id + " 2" }, seen.Skip(2));
			Assert.True(ElvoTix.TextureRemoveInstance(id));
			Assert.False(ElvoTix.TextureRemoveInstance(id));
			Assert.False(ElvoTix.TextureResetTags(id, "tags"));
			Assert.False(ElvoTix.TextureResetPermissions(id, 0));
		}

		[Fact]
		public void PlaybackAndAudio()
		{
			int id = CreateInstance();
			string file = Path.GetTempFileName();
			File.WriteAllBytes(file, new byte[] { 128, 192, 64 });
			float[] samples = new float[8];
			GCHandle buffer = GCHandle.Alloc(samples, GCHandleType.Pinned);
			try
			{
				ElvoTix.TexturePlayFile(id, file, false, true);
				Assert.False(ElvoTix.TextureFillAudioBuffers(id, buffer.AddrOfPinnedObject(), 8, 48000, 2));
				ElvoTix.TextureResumePlayback(id);
				ElvoTix.TexturePausePlayback(id);
				Assert.False(ElvoTix.TextureFillAudioBuffers(id, buffer.AddrOfPinnedObject(), 8, 48000, 2));
				ElvoTix.TextureResumePlayback(id);
				Assert.True(ElvoTix.TextureFillAudioBuffers(id, buffer.AddrOfPinnedObject(), 8, 48000, 2));
				Assert.Equal(new[] { 0f, 0f, 0.5f, 0.5f, -0.5f, -0.5f, 0f, 0f }, samples);
				Assert.Equal(new[] { "playback info playing " + file, "complete " + id + " 1", "progress " + id + " 1 1" }, seen);
				Assert.False(ElvoTix.TextureFillAudioBuffers(id, buffer.AddrOfPinnedObject(), 8, 48000, 2));
			}
			finally
			{
				buffer.Free();
				File.Delete(file);
			}
		}

		[Fact]
		public void FrameDataAndRendering()
		{
			int id = CreateInstance();
			byte[] frame = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
			byte[] drawn = new byte[16];
			GCHandle pixels = GCHandle.Alloc(frame, GCHandleType.Pinned);
			GCHandle copy = GCHandle.Alloc(drawn, GCHandleType.Pinned);
			try
			{
				Assert.True(ElvoTix.TextureUpdateData(id, pixels.AddrOfPinnedObject(), 2, 2));
				Assert.False(ElvoTix.TextureUpdateData(id + 1, pixels.AddrOfPinnedObject(), 2, 2));
				Assert.True(ElvoTix.DoesSupportRenderFormat("RGBA32"));
				Assert.False(ElvoTix.DoesSupportRenderFormat("BGRA32"));
				Assert.True(ElvoTix.Evmevo___Texture_NativeRenderer_CanGenerateNativeTexture("Metal", IntPtr.Zero));

				int creation = ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_PrepareTextureCreationParams(id, 2, 2);
				Marshal.GetDelegateForFunctionPointer<RenderEvent>(ElvoTix.Evmevo___Texture_NativeRenderer_GetCreatorCallback())(creation);
				IntPtr texture = ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_GetNativeResource(creation);
				int render = ElvoTix.TextureNativeRendererGetRenderID(id, texture, 2, 2, IntPtr.Zero, 0);
				RenderEvent draw = Marshal.GetDelegateForFunctionPointer<RenderEvent>(ElvoTix.GetRenderCallback("Metal", IntPtr.Zero));
				seen.Clear();
				draw(render);
				ElvoTix.NativeMemcpy(copy.AddrOfPinnedObject(), texture, 16);
				Assert.Equal(frame, drawn);
				// the centre pixel (13, 14, 15, 16) as 0xRRBBGGAA
				Assert.Equal(new[] { "audit " + id + " 1 0 0.5 0.5 " + 0x0D0F0E10u }, seen);

				Array.Clear(drawn);
				Marshal.GetDelegateForFunctionPointer<UpdateEvent>(ElvoTix.Evmevo___Texture_NativeRenderer_GetUpdaterCallback())(render, copy.AddrOfPinnedObject());
				Assert.Equal(frame, drawn);

				ElvoTix.AssignCustomTextureHandler(onCustom, new IntPtr(7));
				seen.Clear();
				draw(render);
				Assert.Equal("custom 7 " + texture + " 2 2 16", seen[0]);

				int deletion = ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_PrepareTextureDeletionParams(texture);
				Marshal.GetDelegateForFunctionPointer<RenderEvent>(ElvoTix.Evmevo___Texture_NativeRenderer_GetDestroyerCallback())(deletion);
				Assert.Equal(IntPtr.Zero, ElvoTix.Evmevo___Texture_NativeRenderer_CreateNative_GetNativeResource(deletion));
			}
			finally
			{
				pixels.Free();
				copy.Free();
			}
		}

		[Fact]
		public void VisibilityAndImpressions()
		{
			int id = CreateInstance();
			ElvoTix.TextureSetVisibility(id, true);
			ElvoTix.TextureSetVisibility(id, true);
			ElvoTix.TextureSetVisibilityScore(id, 1, 4, 30);
			Assert.Equal(new[] { "impression " + id + " 1", "placement " + id + " 1 0.25" }, seen);
		}

		[Fact]
		public void InteractionReachesTheHookOfItsSchema()
		{
			ElvoTix.RegisterUriSchemaHook("example", onUri, new IntPtr(5));
			ElvoTix.RegisterUriSchemaHook("other", onUri, new IntPtr(6));
			int id = CreateInstance();
			ElvoTix.Interact(id, "example:open", 1);
			ElvoTix.Interact(id, "other:click", new Vector2(0.25f, 0.75f), 2);
			ElvoTix.Interact(id, "examples:none", 0);
			Assert.Equal(new[] {
				"log 0 Evmevo__Texture_Interact id=" + id + " button=1 name=example:open", "uri 5 False example:open ",
				"log 0 Evmevo__Texture_InteractXY id=" + id + " x=0.25 y=0.75 button=2 name=other:click", "uri 6 False other:click ",
				"log 0 Evmevo__Texture_Interact id=" + id + " button=0 name=examples:none" }, seen);
		}

		[Fact]
		public void InternalDebuggingReachesTheLibrary()
		{
			Assert.Equal(IntPtr.Zero, ElvoTix.InternalDebugging(new IntPtr(0x10), new IntPtr(0x20)));
			Assert.Equal(new[] { "log 0 Evmevo_InternalDebugging p1=0x10 p2=0x20" }, seen);
		}
	}
}
