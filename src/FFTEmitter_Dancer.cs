using UnityEngine;

public class FFTEmitter_Dancer : MonoBehaviour
{
	public float smoothedRateUp = 1.0f;
	public float smoothedRateDown = 1.0f;

	public Vector3 minScale;
	public Vector3 maxScale;

	public Transform[] rightEmitters;
	public Transform[] leftEmitters;

	float maxSum;

	float[] fft;
	int[] logSpaceThresholds;

	bool songHasStartedPlaying;

	float[] spectrumArray;
	float[] spectrumArraySmoothed;

	void Start()
	{
		maxSum = 0;
		
		this.fft = new float[ 512 ];

		spectrumArray = new float[ Mathf.Max(rightEmitters.Length, leftEmitters.Length)];
	}

	void OnEnable()
	{
		Messenger.AddListener( "SongStartedPlaying", OnSongStartedPlaying );
	}

	void OnDisable()
	{
		Messenger.RemoveListener( "SongStartedPlaying", OnSongStartedPlaying );
	}

	static public int[] GenerateFFTLogSpace( int min, int max, int logBins ) {
		logBins--;
		double logMaxOverLogMin = System.Math.E;
		double logMin = System.Math.Log(min);

		double topEnd = System.Math.Log(max) - logMin;
		double logAmountPerStep = topEnd / (logBins); //snap to end

		int[] output = new int[logBins+1]; //start at and and stop after end
		double iPercent = 00;

		float[] outputTemp = new float[logBins+1];
		int previous = min - 1;
		for (int i = 0; i <= logBins+0; i++) {
			outputTemp[i] = (float) System.Math.Pow(logMaxOverLogMin, logMin + iPercent);
			int roundFloat = Mathf.RoundToInt(outputTemp[i]);
			previous = output[i] = Mathf.Max(roundFloat, previous+1);
			iPercent += logAmountPerStep;
		}
		return output;
	}

	/// <summary>
	/// This function takes raw fft data, which is len(fftInput) evenly spaced bins
	/// from 0hz to sampleRate/2hz (which is the highest one can represent in
	/// raw fft, nyquist).  GetFFT_Log takes raw fft and performs the transform
	/// into log space, where the width of the bins follow a log function.  This
	/// makes the spectrum look like a traditional vu-meter.
	/// </summary>
	/// <returns>The decibal intensity of the fft bins in log space, each bin if a log-space band of frequencies</returns>
	/// <param name="result">Result. Must be an array the size you want the bins to be.  result.Length = numBins</param>
	/// <param name="fftInput">Fft Input.  Full (normalized) set of fft data from a wave or audio sample</param>
	public float[] GetFFT_Log(ref float[] result, float[] fftInput)
	{
		if (logSpaceThresholds == null) {
			logSpaceThresholds = GenerateFFTLogSpace(1, fftInput.Length - 1, result.Length);
		}

		int iCount = 0;
		int numInBin = 0;

		int binStart = 0;
		for (int i = 0; i < result.Length; i++) {
			result[i] = 0;
			numInBin = 0;
			for (int j = binStart + 1; j <=  logSpaceThresholds[i]; j++) {
				result[i] += fft[j] * (j + 1);
				iCount++;
				numInBin++;

			}
			binStart = logSpaceThresholds[i]; // jump to the right place in fft
			result[i] /= numInBin;
		}

		return result;
	}

	void OnSongStartedPlaying()
	{
		songHasStartedPlaying = true;
	}

	void Update()
	{
		fft = Music.Instance.GetFFT512();

		if( ! songHasStartedPlaying )
		{
			// hack to startup with low scale
			for( int i=0; i<fft.Length; i++ )
			{
				fft[ i ] = 0f;
			}
		}

		// debug hack
		{
			int nIndex = 1;
			float sum = 0f;
			int count = 0;
			int numToAverage = fft.Length - 1;
			for( int i=nIndex; i<numToAverage; i++ )
			{
				sum += fft[ i ];
				count++;
				maxSum = Mathf.Max( sum, maxSum );
			}
		}

		GetFFT_Log(ref spectrumArray, fft);

		if( spectrumArraySmoothed == null ){
			spectrumArraySmoothed = new float[spectrumArray.Length];
			for( int i=0; i<spectrumArraySmoothed.Length; i++)
				spectrumArraySmoothed[i] = 0f;
		}
		
		
		for( int i=0; i<spectrumArraySmoothed.Length; i++)
		{
			if( ! float.IsNaN(spectrumArray[i]) && spectrumArray[i] >= 0 && spectrumArray[i] < 10 )
			{
				float useSmoothedRate = this.smoothedRateDown;
				if( spectrumArray[i] > spectrumArraySmoothed[i] ){
					useSmoothedRate = this.smoothedRateUp;
				}
				spectrumArraySmoothed[i] += ( spectrumArray[i] - spectrumArraySmoothed[i]) * useSmoothedRate * Time.deltaTime; 
			}
		}

		for( int i=0; i<spectrumArraySmoothed.Length; i++ )
		{
			float fftValue = spectrumArraySmoothed[ i ];
			if( ! float.IsNaN(fftValue) && fftValue >= 0 && fftValue < 100 )
			{
				fftValue = Mathf.Clamp01( fftValue );
				Vector3 scale = Vector3.Lerp( minScale, maxScale, fftValue );
				if( i < rightEmitters.Length ) rightEmitters[ i ].localScale = scale;
				if( i < leftEmitters.Length ) leftEmitters[ i ].localScale = scale;
			}
		}
	}
}
