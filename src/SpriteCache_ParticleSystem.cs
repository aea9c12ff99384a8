/*
 * Stores sprites as particles in a preallocated array and hands them to a ParticleSystem found on
 * this object or its children. It follows the same batch order as the mesh path: Init first, the
 * first AddOne after a Bake clears the system and resets the count, and Bake pushes the filled
 * prefix.
 */
using UnityEngine;

public class SpriteCache_ParticleSystem : MonoBehaviour
{
    ParticleSystem ps;

    ParticleSystem.Particle[] particles;

    bool bInitialized = false;
    bool bAddingSprites = false;
    int numSpritesAdded = 0;

    public void Init(int maxCount)
    {
        ps = GetComponent<ParticleSystem>();
        if (ps == null)
        {
            ps = GetComponentInChildren<ParticleSystem>();
        }
        particles = new ParticleSystem.Particle[maxCount];
        for (int i = 0; i < particles.Length; ++i)
        {
            particles[i] = new ParticleSystem.Particle();
        }
        bInitialized = true;
    }

    public void AddOne(Vector3 pos, Quaternion rot, Vector3 scale, Color color, Vector2 uvTopLeft, Vector2 uvBottomRight)
    {
        if (!bAddingSprites)
        {
            ps.Clear();

            numSpritesAdded = 0;
            bAddingSprites = true;

            if (bInitialized == false)
            {
                Logger.LogError("SpriteCache_ParticleSystem: Must call Init() before use!");
                return;
            }
        }

        if (numSpritesAdded < particles.Length)
        {
            particles[numSpritesAdded].position = pos;
            // Only position, scale.x and color are used; startSize is a full width, so a scale.x
            // of 0.5 gives size 1, matching the mesh quad's half-extent convention.
            particles[numSpritesAdded].startSize = scale.x * 2.0f;
            particles[numSpritesAdded].startColor = color;
            numSpritesAdded++;
        }
    }

    public void Clear()
    {
        ps.Clear();
    }

    public void Bake()
    {
        if (bAddingSprites)
        {
            ps.SetParticles(particles, numSpritesAdded);
            
            bAddingSprites = false;
        }
        else
        {
            // Baking with no new sprites empties the system.
            Clear();
        }
    }
}
