using UnityEngine;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Every fixed step emits particles and drives each by the fluid velocity at its rounded grid cell.
/// It recolours them by speed and removes those that left the grid or hit a wall, counting them
/// into rolling windows.
/// </summary>
public class FluidParticleController : MonoBehaviour {
    public float FluidVelocityDivider = 50; // motion speed decrease of fluid particles relatively to the fluid velocity.
    public int emissionRate = 100; // number of particles that are emitted / second
    public float amplification = 1.1f; // amplification (or attenuation) of the emission rate. Apply maximum 1.2 to the rate to avoid explosion and missing particles.
    public ParticleSystem particleSystem;//the particle system component
    public FluidController fluidController;//the fluidcontroller component
    public Gradient speedColors; //the gradient with which we will determine the particle colors - this will depend on their speed
    public float maxSpeedColor; //the maximum speed we will use

    public float countDiedParticlesLastSeconds = 2;
    //so say the above values are: emiss=60 particles/second amplif=1.5 deltaT=0.02s(50fps)
    //between 2 frames we will have: emiss*deltaT=60*0.02 =1.2 (only 1.2 particles are emitted each frame!)
    //now after multiply by amplif we have 1.2*1.5=1.8 (1.8 particles are emitted each frame)
    //the first frame a single particle is emitted
    //the second frame 1.8 are emitted. BUT in this case if we need only the integer we lose 0.8 particles so we should keep the the float count of particles
    //the third frame we have 3.6 particles so we add the 0.8 and have 4.4 and we emit the first four (0.4 left)
    //the fourth frame we have 2.7 particles so we add the 0.4 left and have 3.1 and we emit 3 (0.1 left)
    //the fifth frame we have 4.5 particles so we add the 0.1 and we have 4.6 and we emit four (0.6 left)
    //... and so on as we can see the particle are emitted evenly after some time we should get the it/sec we expect

    private bool stopped;
    private float particlesToEmit; // the fraction of a particle left over from the last steps

    public Vector3 offset;

    /// <summary>
    /// GetParticles reads at most this many particles per step.
    /// </summary>
    ParticleSystem.Particle[] curParticles = new ParticleSystem.Particle[100000];
    
    List<int> particlesPenetratingVesselEdgeCountLastFrames = new List<int>();
    List<int> particlesArrivedAtDestinationLastFrames = new List<int>();
    List<float> velocityVarianceLastFrames = new List<float>();
    List<float> averageVelocityVarianceLastFrames = new List<float>();

    public int ParticlesPenetratingVesselEdge {
        // Sums the whole window, so this is a count over about countDiedParticlesLastSeconds, not
        // a per-second rate.
        get { return particlesPenetratingVesselEdgeCountLastFrames.Sum(); }
    }

    public int ParticlesArrivedAtDestination {
        get { return particlesArrivedAtDestinationLastFrames.Sum(); }
    }

    public float VelocityVariance
    {
        // With no samples yet this is 0/0 and yields NaN; the same holds for AverageVelocity.
        get { return velocityVarianceLastFrames.Sum() / velocityVarianceLastFrames.Count; }
    }

    public float AverageVelocity
    {
        get { return averageVelocityVarianceLastFrames.Sum() / averageVelocityVarianceLastFrames.Count; }
    }

    public void Start() {
        stopped = false;
    }

    public void Stop() {
        particleSystem.Clear();
        stopped = true;
    }

    int printFrameCount = 0;
    void FixedUpdate()
    {
        if (stopped || fluidController == null || fluidController.Fluid == null)
        {
            return;
        }
        var deltaTime = Time.fixedDeltaTime;
        //Remove the measurements that are older than 2 seconds
        if (particlesPenetratingVesselEdgeCountLastFrames.Count > countDiedParticlesLastSeconds / deltaTime) {
            particlesPenetratingVesselEdgeCountLastFrames.RemoveAt(0);
        }
        if (particlesArrivedAtDestinationLastFrames.Count > countDiedParticlesLastSeconds / deltaTime) {
            particlesArrivedAtDestinationLastFrames.RemoveAt(0);
        }
        if (velocityVarianceLastFrames.Count > countDiedParticlesLastSeconds / deltaTime) {
            velocityVarianceLastFrames.RemoveAt(0);
        }
        if (averageVelocityVarianceLastFrames.Count > countDiedParticlesLastSeconds / deltaTime) {
            averageVelocityVarianceLastFrames.RemoveAt(0);
        }

        var fluidOffset = offset - fluidController.offset;
        // FluidController.Update consumes and clears this, so if several Updates run between fixed
        // steps only the first sees it.
        fluidController.Amplifi(amplification); // the fluid is amplified once for the all particle system
        // Emits emissionRate particles a second, amplified, keeping the fraction for the next step.
        particlesToEmit += emissionRate * deltaTime * amplification;
        particleSystem.Emit((int)particlesToEmit); // we emit all particles at the same time
        particlesToEmit -= (int)particlesToEmit;
        int count = particleSystem.GetParticles(curParticles);
        List<int> particlesToKill = new List<int>();
        int particlesPenetratingVessel = 0;
        int particlesArrivedAtDestination = 0;
        float fluidVelocitySum = 0;
        List<float> velSum = new List<float>();
        for (int i = 0; i < count; i++)
        {
            // Unity's lifetime is the remaining lifetime, so this holds only for a particle that
            // has not aged since emission. Such particles are removed uncounted, or get a fresh
            // colour instead of a blend.
            bool aboutToDie = curParticles[i].startLifetime - curParticles[i].lifetime == 0;
            int fluidPosX = (int)Mathf.Round(curParticles[i].position.x + fluidOffset.x);
            int fluidPosY = (int)Mathf.Round(curParticles[i].position.y + fluidOffset.y);
            int fluidPosZ = (int)Mathf.Round(curParticles[i].position.z + fluidOffset.z);
            //its position is saved relatively to the back left down corner of the container
            //the fluid grid is defined by the back left down corner being at (0,0,0) and the yaxis covering the width, the x-axis the depth and z-axis the height
            //so we first transform the particles position to the fluid representation
            if (fluidPosX <= 0 || fluidPosX >= fluidController.cubeSizeX - 1
                || fluidPosY <= 0 || fluidPosY >= fluidController.cubeSizeY - 1
                || fluidPosZ <= 0 || fluidPosZ >= fluidController.cubeSizeZ
                || fluidController.Fluid.GetWall(fluidPosX, fluidPosY, fluidPosZ)) // if the particle went out of the container we should get rid of it
            {
                // Indices are added in ascending order without duplicates, which the removal loop
                // below relies on.
                particlesToKill.Add(i);
                if (!aboutToDie) {
                    if (fluidController.Fluid.GetWallDeflects(fluidPosX, fluidPosY, fluidPosZ)) {
                        ++particlesPenetratingVessel;
                    } else {
                        ++particlesArrivedAtDestination;
                    }
                }
            }
            else // we are inside of the container
            {
                // Example: fluid speed 100 with divider 50 gives a particle speed of 2.
                Vector3 v = fluidController.Fluid.GetVelocity(fluidPosX, fluidPosY, fluidPosZ) / FluidVelocityDivider;
                fluidVelocitySum += v.magnitude;
                velSum.Add(v.magnitude);
                curParticles[i].velocity = v; // notice that we set the velocity not add to it because we compensated for the problem in this way
                if (aboutToDie) { // Assign new color
                    curParticles[i].color = (Color32) speedColors.Evaluate(Mathf.Min(v.magnitude / maxSpeedColor, 1));
                } else { // Blend the old and new colour
                    // Averaging halves the old colour each step, so a colour from n steps ago
                    // weighs about 1/2^n.
                    curParticles[i].color = (Color32) (((Color)curParticles[i].color + speedColors.Evaluate(Mathf.Min(v.magnitude / maxSpeedColor, 1))) / 2);
                }
            }
        }

        // Population mean and variance over surviving particles only; velSum holds exactly count
        // minus the killed ones. When every particle is killed both are 0/0, which is NaN, and
        // the step adds no velocity figures.
        float avg = fluidVelocitySum/((float)count - (float)particlesToKill.Count);
        float sum = 0;
        foreach (float val in velSum) {
            sum += Mathf.Pow(val - avg, 2);
        }
        float variance = sum/((float)count - (float)particlesToKill.Count);

        particlesArrivedAtDestinationLastFrames.Add(particlesArrivedAtDestination);
        particlesPenetratingVesselEdgeCountLastFrames.Add(particlesPenetratingVessel);
        if (velSum.Count > 0) {
            velocityVarianceLastFrames.Add(variance);
            averageVelocityVarianceLastFrames.Add(avg);
        }
        if (printFrameCount > countDiedParticlesLastSeconds / deltaTime / 2) {
            printFrameCount = 0;
        }
        printFrameCount++;
        //now we have to kill the particles that was marked to kill - do it separately or else the "for" would operate over other particles when deleting/inserting values in the list
        var newCurParticles = new ParticleSystem.Particle[count - particlesToKill.Count];
        int newCurParticlesCounter = 0;
        int queueCounter = 0;
        for (int i = 0; i < count; i++) {
            // Single-pass merge against the sorted kill list.
            if (queueCounter < particlesToKill.Count && particlesToKill[queueCounter] == i) { // look if its to kill
                ++queueCounter;
            } else {
                newCurParticles[newCurParticlesCounter++] = curParticles[i];
            }
        }
        // Replaces the system's particles with the survivors.
        particleSystem.SetParticles(newCurParticles, newCurParticles.Length);
    }
}
