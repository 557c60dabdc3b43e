/*
 * Defines the contract a desktop shell implements. It raises shell commands, exposes the bound
 * profile and its store, and controls playback, live seeking, recording queues and catch-up.
 */
namespace PrilaTra;
using System;
using System.Threading.Tasks;
using PrilaTra.Core;
public enum DesktopCommand { Accounts, Back, FavoriteFolders, Closing, CapturePlaybackPreferences }
public interface IDesktopHost
{
 event Action<DesktopCommand> ShellCommand;
 bool CanSeekLive{get;}
 string PlaybackRecoveryStatus{get;}
 void SeekLive(long deltaMs);
 ConfigStore ProfileStore{get;}
 AppState Profile{get;}
 Func<Channel,bool> CanOpenStream{get;set;}
 void BindProfile(ConfigStore store,string preferredAccount);
 void ResetRoute();
 void BeginPlaybackReturn();
 bool IsRecording{get;}
 Task<bool> PrepareGuideAsync();
 bool SwitchAccount(string account);
 void PlayChannel(Channel channel,object? context=null,long?resumeMs=null);
 void StopPlayback();
 void StopLicensedPlayback();
 void QueueAfterRecordingStops(Action action);
 Task StartCatchupAsync(Channel source,EpgProgramme programme);
}
