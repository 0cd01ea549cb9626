using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	/// <summary>
	/// Playlist of audio clips.
	/// A playlist can hold a single track or several tracks, one of which is picked at random.
	/// </summary>
	[CreateAssetMenu(fileName = "AudioClipPlaylist", menuName = "SR/Audio/AudioClipPlaylist", order = 1000)]
	public class AudioClipPlaylistAsset : ScriptableObject
	{
		public List<PlaylistTrackInfo> tracks;

		/// <summary>
		/// A runtime cache that is filled on first use and is not rebuilt if tracks changes later.
		/// </summary>
		private List<PlaylistTrackInfo> nonEmptyTracks = new List<PlaylistTrackInfo>();

		#region Methods

		public PlaylistTrackInfo GetRandomTrack(bool ignoreEmptyTracks = true)
		{
			// If no track has a clip, the cache stays empty and is scanned again on each call.
			if (ignoreEmptyTracks && nonEmptyTracks.Count == 0)
			{
				for (int i = 0, count = tracks.Count; i < count; i++)
				{
					if (tracks[i].clip != null)
						nonEmptyTracks.Add(tracks[i]);
				}
			}

			// The upper bound is exclusive, and a count of 0 yields 0. That makes tracks[0] the
			// fallback, so tracks must not be empty.
			int track = UnityEngine.Random.Range(0, ignoreEmptyTracks ? nonEmptyTracks.Count : tracks.Count);
			if (ignoreEmptyTracks && nonEmptyTracks.Count > 0)
				return nonEmptyTracks[track];
			else
				return tracks[track];
		}

		#endregion
	}

	[Serializable]
	public class PlaylistTrackInfo
	{
		public AudioClip clip;
		public bool isLooping;
	}
}
