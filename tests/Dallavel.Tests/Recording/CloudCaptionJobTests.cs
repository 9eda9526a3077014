/*
 * Records one take with the realtime engine "aws" and checks that each channel gives exactly one
 * final caption. The system track comes from a WAV named in an environment variable, and the
 * microphone track from a WAV set as the device id. The two captions must differ, and the sidecar
 * must store them in time order under the source aws-realtime. The settings store belongs to the
 * shared collection fixture.
 */
using System.Collections.Concurrent;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Tests.Cloud;

namespace Dallavel.Tests.Recording;

// A take with the realtime engine "aws": both WAV stand-in devices stream to the Transcribe stand-in.
[Collection("cloud stand-ins")]
public sealed class CloudCaptionJobTests(CloudStandIns standIns)
{
    [Fact]
    public void StreamedCaptionsReachTheBackendWithTheirChannel()
    {
        var dir = Directory.CreateTempSubdirectory("rec-aws-").FullName;
        // ffmpeg renders 4 s of 48 kHz tone and writes it as 16 kHz mono 16-bit PCM WAV.
        string Wav(string name, string tone) => TestMedia.Tones(Path.Combine(dir, name), "-ac 1 -ar 16000 -c:a pcm_s16le -f wav", tone);
        // Puts the variable's earlier value back when the test ends.
        using var system = new EnvironmentScope("VELDALIO_SYSTEM_WAV");
        // System audio: a 300 Hz tone from 0.5 s to 1.5 s.
        Environment.SetEnvironmentVariable("VELDALIO_SYSTEM_WAV", Wav("sys.wav", "0.3*sin(2*PI*300*t)*between(t,0.5,1.5)"));
        var store = standIns.Settings;
        var saved = store.Load();
        saved.RealtimeEngine = "aws";
        saved.AwsTranscribeRegion = "eu-west-1";
        saved.AudioLanguage = "en";
        // Microphone: a 2.5 kHz tone from 2 s to 3 s, after the system tone, so its entry comes
        // second.
        saved.MicrophoneDeviceId = Wav("mic.wav", "0.3*sin(2*PI*2500*t)*between(t,2,3)");
        store.Save(saved);

        var captions = new ConcurrentQueue<(Channel Channel, string Text, bool Final)>();
        var backend = new WindowsRecordingBackend(settings: store.Load, requireLicense: () => true);
        backend.CaptionReceived += (channel, text, final) => captions.Enqueue((channel, text, final));
        using var session = new RecordingSessionService(backend);
        var path = session.Start(dir);
        // Waits out the 4 s files plus half a second before stopping.
        Thread.Sleep(4500);
        session.Stop();

        var them = Assert.Single(captions, c => c.Final && c.Channel == Channel.Them);
        var me = Assert.Single(captions, c => c.Final && c.Channel == Channel.Me);
        Assert.NotEqual(them.Text, me.Text);   // 300 Hz and 2.5 kHz read as different words
        var doc = TranscriptStore.LoadDoc(path)!;
        Assert.Equal("aws-realtime", doc.TranscriptSource);
        Assert.Equal([(Channel.Them, them.Text), (Channel.Me, me.Text)], doc.Entries.Select(e => (e.Channel, e.Text)));
        // The mic speaks from 2 s into the take; the sidecar keeps whole seconds.
        Assert.InRange((doc.Entries[1].Timestamp - RecordingSessionService.StartTimeOf(path)).TotalSeconds, 1.5, 3.5);
    }
}
