/*
 * Renders a block model progressively on a background thread. StartRender sizes the per-pixel
 * buffers, starts RenderThreads and blocks until the first image is drawn. RenderThreads steps
 * through RenderAA × RenderAA sub-samples and jitters the camera for each one. It hands each
 * sample to DoRenderThread workers, which split the screen into interleaved columns and add color,
 * sun and ambient-occlusion terms into the shared renderData sums. The coordinating thread sets
 * fields such as doCast, castSample and aoSample before each sample and the workers only read
 * them, so every worker must finish before the next sample starts. RenderTexture turns the sums
 * into averaged pixels in ColorData, and callers track progress through HaveNewImage, IsFinished
 * or SampleAction.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using PixelEngine.Api;
using UnityEngine;
using PixelEngine;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Ray = Microsoft.Xna.Framework.Ray;


namespace BlockLib
{
    /// <summary>
    /// All of the magic glue for rendering. The renderscene stores the scene settings, the camera positioning, etc - and the renderer fires ray and applies stuffs to the final input image.
    /// </summary>
    public class BlockRenderer
    {
        #region CLASSDATA

        /// <summary>
        /// Final pixels, indexed x + y * RenderWidth, rewritten by RenderTexture on the render
        /// thread after selected samples.
        /// </summary>
        public Color32[] ColorData
        {
            get { return colorData; }
            private set { colorData = value; }
        }
        public BlockScene RenderScene { get; set; }
        /// <summary>
        /// Checked by the render loop before each sample, so an abort still lets the current sample
        /// finish.
        /// </summary>
        public bool Aborting { get; private set; }
        /// <summary>
        /// Completed sub-samples, up to RenderAA squared; RenderTexture also divides the summed
        /// ambient light by it.
        /// </summary>
        public int SamplesSoFar { get; private set; }
        public bool HaveNewImage { get; set; }
        public int ImageRenderInterval { get; set; }
        /// <summary>
        /// Invoked on the render thread after every sample with the current SamplesSoFar.
        /// </summary>
        public Action<int> SampleAction { get; set; }
        public int RenderWidth { get; set; }
        public int RenderHeight { get; set; }

        private Color32[] colorData;

        private RenderSettings renderSettings;

        /// <summary>
        /// Per-pixel running sums: color and A grow only on cast samples that hit, light grows on
        /// every sample with a valid hit.
        /// </summary>
        private RenderData[] renderData;
        /// <summary>
        /// Hit point from the latest cast sample, reused by non-cast samples; an X of
        /// float.MaxValue marks a miss.
        /// </summary>
        private Vector3[] lastPosition;
        private Vector3[] lastNormal;

        /// <summary>
        /// Per-sample data indexed by sample number: sub-pixel offsets, sun location and
        /// ambient-occlusion direction parts.
        /// </summary>
        private SampleData[] sampleData;

        /// <summary>
        /// These indexes into sampleData are set by RenderThreads before each sample and read by
        /// every worker during it.
        /// </summary>
        private int castSample;
        private int shadowSample;
        private int aoSample;
        private int dofSample;

        private Thread mainRenderThread;

        /// <summary>
        /// Number of samples that cast primary rays; a hit adds 255 to RenderData.A, so
        /// colorSamples * 255 is the largest possible A.
        /// </summary>
        private int colorSamples;
        private int shadowSamples;

        private int lastSampleDraw;

        /// <summary>
        /// Set after the first image so StartRender can return; as a manual-reset event it stays
        /// signalled for the rest of the render.
        /// </summary>
        private ManualResetEvent drawSync;

        private bool doCast;
        private bool doShadow;

        private bool finished;

        /// <summary>
        /// Used bounds of the model, read once per render and handed to each worker's ray caster.
        /// </summary>
        private int modelMinX;
        private int modelMinY;
        private int modelMinZ;
        private int modelMaxX;
        private int modelMaxY;
        private int modelMaxZ;

        private int numThreads;

        private PixelEngine.BlockEntityCamera camera;

        #endregion

        /// <summary>
        /// Render size defaults to the host screen size; callers can change it before StartRender.
        /// </summary>
        public BlockRenderer()
        {
            ImageRenderInterval = 16;

            RenderWidth = PixGame.Instance.GameHost.ScreenWidth;
            RenderHeight = PixGame.Instance.GameHost.ScreenHeight;
        }

        public void StartRender(BlockScene scene)
        {
            StartRender(scene, new PixelEngine.BlockEntityCamera());
        }

        public void StartRender(BlockScene scene, PixelEngine.BlockEntityCamera camera)
        {
            this.camera = camera;

            RenderScene = scene;
            renderSettings = RenderScene.RenderSettings;

            camera.ViewportWidth = RenderWidth;
            camera.ViewportHeight = RenderHeight;

            Aborting = false;
            finished = false;
            HaveNewImage = false;

            // Each render gets a fresh unsignalled event, so StartRender waits again for this
            // render's first image.
            if (drawSync != null) drawSync.Dispose();
            drawSync = new ManualResetEvent(false);

            RenderScene.Model.GetUsedBounds(out modelMinX, out modelMinY, out modelMinZ,
                out modelMaxX, out modelMaxY, out modelMaxZ);
            
            int size = RenderWidth * RenderHeight;
            bool resized = false;

            // The buffers only ever grow: a larger existing renderData is kept, and only the first
            // RenderWidth * RenderHeight entries are used.
            if (renderData == null)
            {
                resized = false;
                renderData = new RenderData[RenderWidth * RenderHeight];
                ColorData = new Color32[RenderWidth * RenderHeight];
                lastPosition = new Vector3[RenderWidth * RenderHeight];
                lastNormal = new Vector3[RenderWidth * RenderHeight];
            }
            else if (renderData.Length < size)
            {
                Array.Resize(ref renderData, RenderWidth * RenderHeight);
                Array.Resize(ref lastPosition, RenderWidth * RenderHeight);
                Array.Resize(ref lastNormal, RenderWidth * RenderHeight);
                Array.Resize(ref colorData, RenderWidth * RenderHeight);
                resized = true;
            }
            // Array.Resize keeps the old pixels, so a resize also marks ColorData for clearing
            // below.
            if (ColorData.Length != size)
            {
                Array.Resize(ref colorData, RenderWidth * RenderHeight);
                resized = true;
            }

            for (int x = 0; x < RenderWidth; x++)
                for (int y = 0; y < RenderHeight; y++)
                {
                    // The sums are reset every render; ColorData keeps its previous pixels unless
                    // a buffer was resized.
                    renderData[x + y * RenderWidth] = RenderData.Empty;

                    if (resized)
                        ColorData[x + y * RenderWidth] = new Color32();
                }

            // One worker per processor reported by the host; with a single one, sampling runs
            // directly on the render thread.
            numThreads = PixGame.Instance.GameHost.ProcessorCount;

            mainRenderThread = new Thread(() => RenderThreads());
            mainRenderThread.Start();

            // Blocks the caller until RenderThreads has drawn the first image and set drawSync.
            drawSync.WaitOne();
        }

        public void AbortRender()
        {
            // Only raises the flag; the render thread exits after its current sample.
            Aborting = true;
        }

        public bool IsFinished()
        {
            // Once the render thread has exited, it is joined and dropped and the method reports
            // true.
            if (!mainRenderThread.IsAlive)
            {
                mainRenderThread.Join();
                mainRenderThread = null;
                return true;
            }
            return false;
        }

        public void RenderTexture()
        {
            // This is the A a pixel would reach if every cast sample hit. For example, 4 cast
            // samples give 1020.
            float a = colorSamples * 255;
            for (int x = 0; x < RenderWidth; x++)
            {
                for (int y = 0; y < RenderHeight; y++)
                {
                    RenderData data = renderData[x + y * RenderWidth];
                    // Alpha is the fraction of cast samples that hit this pixel. Pixels with no
                    // hit are left as they were.
                    float alpha = data.A / a;
                    if (alpha > 0)
                    {
                        // aN equals data.A, so dividing a summed channel by it averages that
                        // channel over the hits and scales it down by 255.
                        float aN = a * alpha;

                        // Each light sum is divided by the number of samples that actually added
                        // to it. For example, 16 samples, 4 casts and 3 hits give alpha 0.75:
                        // direct light is divided by 4 * 0.75 = 3 and ambient by 16 * 0.75 = 12.
                        // The total is clamped to 0..1.
                        float light = PixUtil.Saturate(
                            (data.DirectLight / (shadowSamples * alpha)) +
                            data.AmbientLight / (SamplesSoFar * alpha));

                        PixImageGen.SetTexturePixel(ColorData, RenderWidth, x, y,
                            new PixColor(
                            (data.R / aN) * light,
                            (data.G / aN) * light,
                            (data.B / aN) * light,
                        alpha));
                    }
                }
            }
        }

        #region INTERNALSTUFFS

        private void RenderThreads()
        {
            var drawTimer = new Stopwatch();

            SamplesSoFar = 0;
            colorSamples = 0;
            shadowSamples = 0;
            lastSampleDraw = -1000;

            // Spreads the cheaper cast samples evenly over all samples. For example, RenderAA 4
            // and RenderCastAA 2 give ceil(16 / 4) = 4, so samples 0, 4, 8 and 12 cast. Ambient
            // occlusion uses the same step.
            int shadowStep = (int)Math.Ceiling((float)(renderSettings.RenderAA * renderSettings.RenderAA) / (renderSettings.RenderCastAA * renderSettings.RenderCastAA));
            int aoStep = shadowStep;

            int[] sampleOrder = new int[renderSettings.RenderAA * renderSettings.RenderAA];
            for (int dx = 0; dx < renderSettings.RenderAA; dx++)
            {
                for (int dy = 0; dy < renderSettings.RenderAA; dy++)
                {
                    sampleOrder[dx + dy * renderSettings.RenderAA] = dx + dy * renderSettings.RenderAA;
                }
            }

            // A Fisher–Yates shuffle of sample indexes, so the aperture offsets are taken in a
            // random order unrelated to the sub-pixel jitter order.
            for (int i = 0; i < sampleOrder.Length; i++)
            {
                int newLoc = i + PixGame.Random.Next(sampleOrder.Length - i);
                int hold = sampleOrder[i];
                sampleOrder[i] = sampleOrder[newLoc];
                sampleOrder[newLoc] = hold;
            }

            sampleData = SampleData.Create(renderSettings.RenderAA, RenderScene.Sun);

            // The handles exist only for the multi-worker path; one per worker, each signalled
            // when that worker's columns are done.
            AutoResetEvent[] waitHandles = new AutoResetEvent[numThreads];
            if (numThreads > 1)
            {
                for (int i = 0; i < numThreads; i++)
                {
                    waitHandles[i] = new AutoResetEvent(false);
                }
            }

            drawTimer.Start();
            bool didDraw = false;

            for (int x = 0; x < renderSettings.RenderAA && !Aborting; x++)
            {
                for (int y = 0; y < renderSettings.RenderAA && !Aborting; y++)
                {
                    Vector3 camOrigin = RenderScene.CameraPosition;
                    // The focus distance is re-read each sample from the cursor corner nearest the
                    // camera, and the camera target is placed that far along the view direction.
                    float focusDistance = Vector3.Distance(camOrigin, GetClosestCursorCorner());

                    camera.TargetPosition = camOrigin + RenderScene.CameraForward * focusDistance;
                    camera.Distance = focusDistance;

                    aoSample = x + y * renderSettings.RenderAA;
                    // Since shadowStep equals aoStep, doShadow always matches doCast, and
                    // shadowSamples stays equal to colorSamples. Samples between casts only add
                    // ambient occlusion, reusing the last cast's hit point. dofSample also keeps
                    // its last value until the next cast.
                    doCast = SamplesSoFar % aoStep == 0;
                    if (doCast)
                    {
                        castSample = aoSample;
                        dofSample = sampleOrder[castSample];
                        colorSamples += 1;
                    }
                    doShadow = SamplesSoFar % shadowStep == 0;
                    if (doShadow)
                    {
                        shadowSample = aoSample;
                        shadowSamples += 1;
                    }

                    //apply depth of field
                    float w = RenderScene.CameraLeftRightRotation + (sampleData[dofSample].XHalfOffset) * renderSettings.RenderApertureSize;
                    float h = RenderScene.CameraUpDownRotation + (sampleData[dofSample].YHalfOffset) * renderSettings.RenderApertureSize;

                    // The view angles are shifted by the sample's half offset times the aperture
                    // size.
                    SimpleRotator rotator = new SimpleRotator(w, h);
                    camera.Forward = rotator.Forward;
                    camera.Up = new Vector3(0,1,0);
                    camera.Update(0);

                    if (numThreads == 1)
                    {
                        DoRenderThread(0, 1);
                    }
                    else
                    {
                        for (int i = 0; i < numThreads; i++)
                        {
                            int threadNum = i;
                            // Each worker takes every numThreads-th column starting at its own
                            // index, so no two workers write the same pixel.
                            ThreadPool.QueueUserWorkItem(obj =>
                            {
                                PixGame.Instance.GameHost.SetProcessorAffinity(threadNum);
                                DoRenderThread(threadNum, numThreads);

                                waitHandles[threadNum].Set();
                            });
                        }
                    }

                    // All workers must finish before the loop changes the shared sample fields for
                    // the next sample.
                    if (numThreads > 1)
                    {
                        for (int i = 0; i < numThreads; i++)
                        {
                            waitHandles[i].WaitOne();
                        }
                    }

                    SamplesSoFar++;

                    // A draw happens after the first sample, after the last one, or when more than
                    // 3000 ms have passed since the previous draw.
                    if (!didDraw || SamplesSoFar == (renderSettings.RenderAA * renderSettings.RenderAA) ||
                        drawTimer.ElapsedMilliseconds > 3000)
                    {
                        didDraw = true;

                        RenderTexture();

                        // The first image reaches the caller through StartRender's wait, so the
                        // caller only sees HaveNewImage for later updates.
                        HaveNewImage = lastSampleDraw > 0;
                        lastSampleDraw = SamplesSoFar;
                        // Releases StartRender on the first draw; later Set calls have no further
                        // effect.
                        drawSync.Set();

                        drawTimer.Reset();
                        drawTimer.Start();
                    }
                    if (SampleAction != null)
                    {
                        SampleAction(SamplesSoFar);
                    }
                }
            }

            if (numThreads > 1)
            {
                foreach (var waitHandle in waitHandles)
                    waitHandle.Dispose();
            }

            finished = true;
        }

        /// <summary>
        /// Picks, on each axis, whichever side of the unit cursor block lies nearer the camera. For
        /// example, with the camera at x = 10 and the cursor at x = 3, x + 1 = 4 is nearer, so
        /// cornerX is 4. A tie also picks the + 1 side.
        /// </summary>
        private Vector3 GetClosestCursorCorner()
        {
            float cursorX = RenderScene.CursorX;
            float cursorY = RenderScene.CursorY;
            float cursorZ = RenderScene.CursorZ;

            float cornerX = 0; float cornerY = 0; float cornerZ = 0;

            Vector3 camOrigin = RenderScene.CameraPosition;

            if (Vector3.Distance(camOrigin, new Vector3(cursorX, cursorY, cursorZ)) <
                Vector3.Distance(camOrigin, new Vector3(cursorX + 1, cursorY, cursorZ)))
                cornerX = cursorX;
            else
                cornerX = cursorX + 1;

            if (Vector3.Distance(camOrigin, new Vector3(cursorX, cursorY, cursorZ)) <
                Vector3.Distance(camOrigin, new Vector3(cursorX, cursorY + 1, cursorZ)))
                cornerY = cursorY;
            else
                cornerY = cursorY + 1;

            if (Vector3.Distance(camOrigin, new Vector3(cursorX, cursorY, cursorZ)) <
                Vector3.Distance(camOrigin, new Vector3(cursorX, cursorY, cursorZ + 1)))
                cornerZ = cursorZ;
            else
                cornerZ = cursorZ + 1;

            return new Vector3(cornerX, cornerY, cornerZ);
        }

        /// <summary>
        /// Traces one sample for the columns threadOffset, threadOffset + numThreads and so on, and
        /// adds the results into renderData.
        /// </summary>
        private void DoRenderThread(int threadOffset, int numThreads)
        {
            // Each call builds its own ray caster, because GetExactPosition, GetNormal and
            // GetBlockColor read the result of that caster's last CastRay.
            BlockModelRayCaster scan = new BlockModelRayCaster(camera, RenderWidth, RenderHeight,
                RenderScene.Model,
                modelMinX, modelMinY, modelMinZ,
                modelMaxX, modelMaxY, modelMaxZ);

            for (int x = threadOffset; x < RenderWidth; x += numThreads)
            {
                for (int y = 0; y < RenderHeight; y++)
                {
                    int offset = x + y * RenderWidth;
                    Vector3 origin = new Vector3(0);
                    bool valid = false;
                    Vector3 surfaceNormal = Vector3.Zero;
                    Vector3 hit = Vector3.Zero;
                    PixColor blockColor = PixColor.Transparent;

                    if (doCast)
                    {
                        // The ray goes through the pixel centre plus this cast sample's sub-pixel
                        // offset.
                        if (scan.CastRay(new Vector2(
                            x + sampleData[castSample].XHalfOffset + 0.5f,
                            y + sampleData[castSample].YHalfOffset + 0.5f)))
                        {
                            hit = scan.GetExactPosition();
                            surfaceNormal = scan.GetNormal();
                            blockColor = scan.GetBlockColor();

                            lastPosition[offset] = hit;
                            lastNormal[offset] = surfaceNormal;
                            valid = true;
                        }
                        else
                        {
                            // A miss marks the pixel so that the following non-cast samples skip
                            // it until the next cast.
                            lastPosition[offset].X = float.MaxValue;
                        }
                    }
                    else
                    {
                        hit = lastPosition[offset];
                        if (hit.X != float.MaxValue)
                        {
                            surfaceNormal = lastNormal[offset];
                            valid = true;
                        }
                    }

                    if (valid)
                    {
                        float ambientAmt = 0;
                        float shadowAmt = 0;

                        if (doShadow)
                        {
                            // Direct light is the clamped dot product of the normal with the
                            // direction to this sample's sun position. It is added only when the
                            // ray toward the sun hits nothing.
                            Vector3 sunDir = Vector3.Normalize(sampleData[shadowSample].SunLocation - hit);

                            float sunPower = Math.Max(Vector3.Dot(sunDir, surfaceNormal), 0);
                            if (sunPower > 0)
                            {
                                if (scan.CastRay(new Ray(hit, sunDir), float.MaxValue))
                                {

                                }
                                else
                                {
                                    shadowAmt += sunPower * RenderScene.Sun.DirectStrength;
                                }
                            }
                        }

                        // Builds the occlusion ray from the P values: P3 runs along the face
                        // normal's axis with the normal's sign, and P1 and P2 fill the two other
                        // axes.
                        Vector3 offVec;
                        if (surfaceNormal.X != 0)
                        {
                            offVec = new Vector3(sampleData[aoSample].P3 * Math.Sign(surfaceNormal.X), sampleData[aoSample].P1, sampleData[aoSample].P2);
                        }
                        else if (surfaceNormal.Y != 0)
                        {
                            offVec = new Vector3(sampleData[aoSample].P1, sampleData[aoSample].P3 * Math.Sign(surfaceNormal.Y), sampleData[aoSample].P2);
                        }
                        else
                        {
                            offVec = new Vector3(sampleData[aoSample].P1, sampleData[aoSample].P2, sampleData[aoSample].P3 * Math.Sign(surfaceNormal.Z));
                        }

                        // The start point is nudged 0.01 along the ray so the sampled cell lies on
                        // the open side of the face.
                        Vector3 blockPos = hit + offVec * 0.01f;

                        int bx = (int)Math.Floor(blockPos.X),
                            by = (int)Math.Floor(blockPos.Y),
                            bz = (int)Math.Floor(blockPos.Z);

                        // If the nudged point is inside a solid block, only AmbientBase is added
                        // below.
                        if (RenderScene.Model.GetBlock(bx, by, bz) != 0)
                        {
                            //underground: no light source! this looks weird in-engine (mid-air blocks)
                        }
                        else if (!RenderScene.Model.IsInBounds(bx, by, bz) ||
                            !scan.CastRay(new Ray(blockPos, offVec), renderSettings.RenderMaxAODist))
                        {
                            //nothing in ray - nothing to occlude
                            ambientAmt += RenderScene.Sun.AmbientStrength;
                        }
                        else
                        {
                            Vector3 occPos = scan.GetExactPosition();

                            // Occlusion fades with distance d to the blocker as 1 - 1 / (1 + d /
                            // max)². For example, d = max / 2 gives about 0.56 and d = max gives
                            // 0.75.
                            float dbl = Vector3.Distance(occPos, hit);
                            if (dbl > 0)
                            {
                                dbl = (1 + dbl / renderSettings.RenderMaxAODist);
                                float value = PixUtil.Clamp(1 - (1f / (dbl * dbl)), 0, 1);

                                ambientAmt += RenderScene.Sun.AmbientStrength * value;
                            }
                        }
                        
                        // AmbientBase is added to every valid hit, whatever the occlusion result.
                        ambientAmt += RenderScene.Sun.AmbientBase;

                        // Only cast samples add color and A; the other samples add light alone,
                        // which RenderTexture's divisors account for.
                        if (doCast)
                        {
                            renderData[offset] += new RenderData()
                            {
                                R = blockColor.R,
                                G = blockColor.G,
                                B = blockColor.B,
                                A = 255,
                                AmbientLight = ambientAmt,
                                DirectLight = shadowAmt,
                            };
                        }
                        else
                        {
                            renderData[offset].AmbientLight += ambientAmt;
                            renderData[offset].DirectLight += shadowAmt;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
