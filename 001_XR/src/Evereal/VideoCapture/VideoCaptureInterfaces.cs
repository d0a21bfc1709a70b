/*
 * Splits capture into three contracts: a start, stop and cancel lifecycle with a status, an audio
 * recorder, and a video capture that also receives encoder, muxer and transcode completion
 * callbacks.
 */
namespace Evereal.VideoCapture
{
	public interface ICapture
	{
		CaptureStatus status { get; }
		bool StartCapture();
		bool StopCapture();
		bool CancelCapture();
	}

	public interface IRecorder
	{
		bool RecordStarted();
		bool StartRecord();
		bool StopRecord();
		bool CancelRecord();
		string GetRecordedAudio();
	}

	public interface IVideoCapture : ICapture
	{
		void OnEncoderComplete(string path);
		void OnMuxerComplete(string path);
		void OnMuxerError();
		void OnTranscodeComplete(string path);
		EncoderBase GetEncoder();
	}
}
