/*
 * Plays the short sounds of the ride: the built-in clips set on it and the sounds a skin or mod loads
 * ("LoadedSound"), by name, at a volume and pitch, optionally looping for some seconds; a grunt for
 * the rider's avatar; the pinata reward.
 */
using UnityEngine;
using System.Collections.Generic;

public class SoundEffectManager : MonoBehaviour
{
	public static SoundEffectManager instance;

	public AudioClip[] builtInSounds;
	public AudioClip[] grunts;
	public AudioClip pinataHitReward;

	private Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

	void Awake()
	{
		instance = this;
		if (builtInSounds != null)
		{
			foreach (AudioClip clip in builtInSounds)
			{
				if (clip != null) sounds[clip.name] = clip;
			}
		}
	}

	void OnEnable()
	{
		Messenger<AudioClip, string>.AddListener("LoadedSound", OnLoadedSound);
	}

	void OnDisable()
	{
		Messenger<AudioClip, string>.RemoveListener("LoadedSound", OnLoadedSound);
	}

	void OnLoadedSound(AudioClip clip, string soundName)
	{
		if (clip != null && soundName != null)
		{
			sounds[soundName] = clip;
		}
	}

	public void PlaySound(string soundName, float volume, float pitch, float loopSeconds)
	{
		AudioClip clip;
		if (soundName == null || !sounds.TryGetValue(soundName, out clip))
		{
			return;
		}
		Play(clip, volume, pitch, loopSeconds);
	}

	public void PlayGrunt(string avatar)
	{
		AudioClip clip;
		if (!sounds.TryGetValue("grunt_" + avatar, out clip) && grunts != null && grunts.Length > 0)
		{
			clip = grunts[Random.Range(0, grunts.Length)];
		}
		Play(clip, 1f, 1f, 0f);
	}

	public void PlayPinataHitReward()
	{
		Play(pinataHitReward, 1f, 1f, 0f);
	}

	void Play(AudioClip clip, float volume, float pitch, float loopSeconds)
	{
		if (clip == null)
		{
			return;
		}
		AudioSource source = gameObject.AddComponent<AudioSource>();
		source.clip = clip;
		source.volume = volume;
		source.pitch = pitch;
		source.loop = loopSeconds > 0f;
		source.Play();
		Destroy(source, loopSeconds > 0f ? loopSeconds : clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) + 0.1f);
	}
}
