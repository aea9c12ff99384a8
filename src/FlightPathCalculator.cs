/*
 * Simulates a player's jump ring by ring and stores the resulting heights in a per-ring buffer.
 * Init must run first to fetch gravity and size the buffer. CalculateJump starts from the
 * playhead, adds jump velocity to the ground's slope velocity, applies gravity in fixed steps and
 * stops where the path meets the track. CalculateJumpHeights retries with more lift if the air
 * time is too short and falls back to a sine hop below the character's minimum. The start ring and
 * length are shared through fields the drawing code reads.
 */
using UnityEngine;

public class FlightPathCalculator
{
	float minJumpTime;
	float minJumpVel = 8f;
	float gracePeriodBeforeGravity = 0.05f;
	bool allowPositiveYVel;
	bool isElite;

	static FlightPathCalculator instance;
	public static FlightPathCalculator Instance{
		// The constructor stores itself into instance, which is what the getter then returns.
		get{ if(instance == null){
				FlightPathCalculator fp = new FlightPathCalculator();
			}
			return instance;
		}
	}

	public FlightPathCalculator()
	{
		// A second construction only logs; the first instance stays registered.
		if (instance != null) {
			Logger.LogError("FlightPathCalculator.cs DOH: tried to create a second singleton");
		} else {
			instance = this;
		}
	}

	public void Init( TrackServer.Node[] rings )
	{
		jumpRingStart = 0;
		isElite = Game.Instance.GetLeague() == Game.Leagues.Elite;
		gravity = CharacterManager.Instance.gravity;

		// One height entry per ring, so any jump from any ring fits.
		jumpHeightsLocalPlayer = new float[ (int) rings.Length ];
	}

	public float GetCurrentYVel( TrackServer.Node[] rings, SongSync.HighwayPosition playhead)
	{
		int frames = 8;
		int iStart, iEnd;
		// Averages slope over 7 ring pairs in an 8-ring window that ends at the current ring, or
		// starts there near the track start. E.g. physicalY falling 0.1 per ring at 0.05 s spacing
		// gives -2 for every pair and -2 overall.
		if( playhead.iCurrentRing > frames ){
			iStart = playhead.iCurrentRing - frames;
			iEnd = playhead.iCurrentRing;
		}else{
			iStart = playhead.iCurrentRing;
			iEnd = iStart + frames;
		}

		float yVel = 0f;
		for (int i = 0; i < frames - 1; i++) {
			float dy = rings[iStart+i+1].physicalY - rings[iStart+i].physicalY;
			float dt = rings[iStart+i+1].seconds - rings[iStart+i].seconds;
			if (dt > 0f) {
				yVel += dy / dt;
			} else {
				//this shouldn't happen;
				if( iEnd > 115 )
					Logger.LogError( "Flightplan: dt was zero in GetCurrentYVel" );
				// Equal timestamps abandon the estimate and report flat ground.
				return 0f;
			}
		}
		yVel /= frames-1;

		// Unless positive velocities are allowed, uphill slope contributes nothing to the jump.
		if (!allowPositiveYVel) {
			return Mathf.Min( 0, yVel ); 
		}

		return yVel;
	}
	
	float gravity;

	public bool isHop;
	float accelerationUdateInterval = 0.02f;
	public float jumpVel;

	// final jumpHeights to follow
	public float[] jumpHeightsLocalPlayer;
	int jumpRingStart;
	int jumpDistance;

	public int jumpRingStartLocalPlayer;
	public int jumpDistanceLocalPlayer;

	// debug
	int jumpFixSteps;
	public int GetJumpDistanceLocalPlayer(){
		return jumpDistanceLocalPlayer;
	}
	public int GetJumpFixSteps(){ 
		return jumpFixSteps;
	}

	bool bTriedToCalculateJumpPastTrackEnd;

	bool useSmoothJumpPaths;

	public int CalculateJumpHeights( SongSync.HighwayPosition playhead, TrackServer.Node[] rings, bool isAntiJump = false)
	{
		// Copies the start ring and length into the LocalPlayer fields that FlightPlan reads to
		// draw the path.
		int count = CalculateJumpHeights( ref jumpHeightsLocalPlayer, playhead, rings, isAntiJump );

		jumpRingStartLocalPlayer = jumpRingStart;
		jumpDistanceLocalPlayer = jumpDistance;
		return count;
	}


	public int CalculateJumpHeights( ref float[] jumpHeights, SongSync.HighwayPosition playhead, TrackServer.Node[] rings, bool isAntiJump = false)
	{
		isHop = false;

		jumpVel = this.minJumpVel; // this is the amount of jump I get for just hitting space
		bool keepRetrying = true;

		// result vars
		float jumpSeconds = 0;
		float startJumpHeight = 0f;

		jumpFixSteps = 0;
		while( keepRetrying )
		{
			jumpSeconds = this.CalculateJump( ref jumpHeights, playhead, rings, true, jumpVel, -1f, startJumpHeight, 0f, 0f, isAntiJump );
			
			// While minJumpTime stays at zero, any non-negative time ends the loop at once.
			// Otherwise each retry adds 20 to jump velocity and 1 to start height, stopping if the
			// path never came back down onto the track.
			if( jumpSeconds >= this.minJumpTime ){
				keepRetrying = false;
				break;
			} else {
				Logger.LogError( "This shouldn't ever happen. JumpFixStep was used somehow" );
				if( this.bTriedToCalculateJumpPastTrackEnd ){
					keepRetrying = false;
					break;
				}else{
					// try again with more vertical velocity
					jumpFixSteps++;
					jumpVel += 20f;
					startJumpHeight++;
				}
			}
		}

		// Jumps shorter than the character's minimum time are replaced by a sine hop, and isHop
		// tells callers which shape they got.
		if (jumpSeconds < CharacterManager.Instance.minimumJump_Time) {
			CalculateHop( ref jumpHeights, playhead, rings, CharacterManager.Instance.minimumJump_Time, isAntiJump);
			isHop = true;
		}

		return this.jumpDistance;
	}

	float[] RecalculateJumpHeights( ref float[] jumpHeights, float startVel, float startJumpHeight, float lift, float liftDuration ) 
	{
		// Re-simulates from the live playhead while airborne, starting from startVel instead of
		// ground slope plus jump velocity.
		SongSync.HighwayPosition playhead = SongSync.Playhead;
		TrackServer.Node[] rings = Highway.Instance.rings;
		this.CalculateJump( ref jumpHeights, playhead, rings, false, 0f, startVel, startJumpHeight, lift, liftDuration);
		return jumpHeights;
	}

	float CalculateHop( ref float[] jumpHeights, SongSync.HighwayPosition playhead, TrackServer.Node[] rings, float airSeconds, bool isAntiJump = false) 
	{
		jumpDistance = 0;
		jumpRingStart = playhead.iCurrentRing;
		
		// Finds the first ring at least airSeconds after the start, or the last ring if the track
		// ends first.
		int iEndRing = playhead.iCurrentRing;
		float startTime = rings[jumpRingStart].seconds;
		for( int i=jumpRingStart; i<rings.Length; i++ )
		{
			iEndRing = i;
			if( rings[i].seconds - startTime >= airSeconds){
				break;
			}
		}
		
		int numRings = iEndRing - jumpRingStart;
		float actualHeight = 0;
		for( int i=0; i<numRings; i++ ){
			// With 4 rings the factors are 0, 0.71, 1 and 0.71 of the maximum height; entries are
			// indexed from the start ring and mirrored downward for anti-jumps.
			actualHeight = CharacterManager.Instance.minimumJump_MaxHeight * Mathf.Sin( Mathf.PI * ((float) i)/(float)numRings );
			
			jumpHeights[i] = rings[i+jumpRingStart].pos.y + (!isAntiJump ? actualHeight : -actualHeight);
			jumpDistance++;
		}

		return rings[iEndRing].seconds - rings[jumpRingStart].seconds;
	}

	// usually called with isJumpStart = false for my debug calculate trajectory tool
	float CalculateJump( ref float[] jumpHeights, SongSync.HighwayPosition playhead, TrackServer.Node[] rings, bool isStartingOnGround, float jumpVel, float startVel, float startJumpHeight, float lift, float liftDuration, bool isAntiJump = false)
	{
		// Failure is assumed until the path crosses back to the track; if it never does,
		// jumpDistance is reset to 0 and the returned time is 0.
		bTriedToCalculateJumpPastTrackEnd = true;

		float airTime = 0;
		float airTime2 = 0;

		float yVel = startVel;
		if (isStartingOnGround) {
			yVel = GetCurrentYVel(rings, playhead);

			if (isAntiJump) {
				yVel *= -1f;
			}
			yVel += jumpVel;
		}
		
		jumpDistance = 0;
		
		// Start time and height are interpolated by fRingLerp, so the jump can begin between
		// rings.
		float lastTime = Mathf.Lerp( rings[playhead.iCurrentRing].seconds, rings[playhead.iNextRing].seconds, playhead.fRingLerp );
		float yStartingPos = Mathf.Lerp(rings[playhead.iCurrentRing].physicalY, rings[playhead.iNextRing].physicalY, playhead.fRingLerp);

		if( startJumpHeight > 0f )
		{
			yStartingPos += startJumpHeight * ( isAntiJump ? -1f : 1f );
		}
		float dt1 = rings[playhead.iNextRing].seconds - lastTime;
		
		// preceding fractional jump ring
		float dt2 = lastTime - rings[playhead.iCurrentRing].seconds;
		// Entry 0 extrapolates back to the current ring and entry 1 forward to the next, so entry
		// k belongs to ring iCurrentRing + k. Values are the visual pos.y plus the height above
		// physicalY, mirrored for anti-jumps.
		float yPos2 = yStartingPos - (dt2 * yVel);
		jumpHeights[jumpDistance++] = rings[playhead.iCurrentRing].pos.y + ( isAntiJump ? -1f : 1f) * (yPos2 - rings[playhead.iCurrentRing].physicalY);

		yStartingPos += dt1 * yVel;

		float yPos = yStartingPos;
		jumpHeights[jumpDistance++] = rings[playhead.iNextRing].pos.y + ( isAntiJump ? -1f : 1f) * (yPos - rings[playhead.iNextRing].physicalY);

		
		// I need my initial time to "peace-join" the waveform and this trajectory
		
		float dtTemp = dt1;
		float tempTime = dtTemp;
		
		var dt = dtTemp; // bank for approx gravity
		float startYVel = yVel;

		int iterations = rings.Length - 5; // try to avoid the actual end rings of a song highway
		for( int i = playhead.iNextRing+1; i < iterations; i++ )
		{
			dtTemp = (rings[i].seconds - rings[i-1].seconds);
			// Position advances with the velocity from before this interval's gravity update.
			yPos += dtTemp * yVel;

			float actualHeight = ( isAntiJump ? -1f : 1f) * (yPos - rings[i].physicalY);

			actualHeight *= CharacterManager.Instance.postPhysicsJumpHeightScaler;

			jumpHeights[jumpDistance++] =  rings[i].pos.y + actualHeight; // this keeps height above global grid for height raycast
			
			if( isAntiJump ){
				// Landing is the first ring where the path reaches the track's physical height;
				// that ring's entry is already written.
				if( yPos >= rings[i].physicalY ){
					bTriedToCalculateJumpPastTrackEnd = false;
					break;
				}
			}else{
				if( yPos <= rings[i].physicalY ){
					bTriedToCalculateJumpPastTrackEnd = false;
					break;
				}
			}
				
			airTime += dtTemp;
			airTime2 += dtTemp;

			// artificially -can- add gravity
			if( airTime2 > gracePeriodBeforeGravity )
			{		
				// After the 0.05 s grace period, elapsed time is banked and gravity is added once
				// per 0.02 s, so gravity is a velocity change per step. E.g. 0.01 banked plus a
				// 0.05 ring gap gives two steps and leaves 0.02, since the test is strictly
				// greater.
				dt += dtTemp;
				while( dt > this.accelerationUdateInterval ){
					yVel +=  (isAntiJump ? -1f : 1f) * gravity; 
					dt -= this.accelerationUdateInterval;
				}
			}
		}

		TrackServer.Node ringThatIncludesLanding = rings[playhead.iCurrentRing + this.jumpDistance];
		TrackServer.Node ringToJumpFrom = rings[playhead.iCurrentRing];

		if( useSmoothJumpPaths )
		{
			// Re-runs a landed jump with the original velocity and a fixed step equal to the
			// average ring spacing over it, writing raw positions rather than visual offsets and
			// checking only upward landings.
			if( ! this.bTriedToCalculateJumpPastTrackEnd && this.jumpDistance > 0)
			{
				// retry jump, but in a perfect arc
				yVel = startYVel;
				dt = tempTime;
				this.bTriedToCalculateJumpPastTrackEnd = true;

				int iStartingRing = playhead.iCurrentRing;
				int iHypotheticalEnd = iStartingRing + this.jumpDistance;
				float distance = (rings[iHypotheticalEnd].seconds - rings[iStartingRing].seconds) / ( (float) (iHypotheticalEnd - iStartingRing)); 

				yPos = jumpHeights[ 1 ];
				this.jumpDistance = 2;
				dtTemp = distance; // use a fixed time between all rings since we're testing a perfect arc

				iterations = rings.Length - 5; // try to avoid the actual end rings of a song highway
				for( int i = playhead.iNextRing+1; i < iterations; i++ )
				{
					yPos += dtTemp * yVel;
					
					jumpHeights[ this.jumpDistance++ ] = yPos;
					
					if( yPos <= rings[i].physicalY ){
						bTriedToCalculateJumpPastTrackEnd = false;
						break;
					}
					
					airTime += dtTemp;
					airTime2 += dtTemp;
					
					// artificially -can- add gravity
					if( airTime2 > gracePeriodBeforeGravity )
					{		
						dt += dtTemp;
						while( dt > this.accelerationUdateInterval ){
							yVel +=  gravity; 
							dt -= this.accelerationUdateInterval;
						}
					}
				}

				ringThatIncludesLanding = rings[playhead.iCurrentRing + this.jumpDistance];
				ringToJumpFrom = rings[playhead.iCurrentRing];
			}

		}

		// couldn't jump w/h settings
		if (this.bTriedToCalculateJumpPastTrackEnd) {
			jumpDistance = 0;
		}

		this.jumpRingStart = playhead.iCurrentRing;
		// Air time runs from the current ring to the ring jumpDistance entries later.
		return rings[playhead.iCurrentRing + this.jumpDistance].seconds - rings[playhead.iCurrentRing].seconds;
	}
}
