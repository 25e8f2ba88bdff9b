/*
 * Tests drive the face mod through the example Game's text commands and capture what it prints.
 * They then read the local positions and visibility of named face parts to check expressions,
 * calibration and cleanup. FaceMod keeps its settings in statics, so tests run one at a time and
 * each one starts a fresh Game. Open, Smile and Frown reduce lip and brow heights to single
 * numbers. MaxOpen steps time in frames of about 1/60 s and keeps the widest mouth seen.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using GBFaces;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The mod as the loader drives it, with characters built by the example's game.
public class FaceModTests
{
    readonly Game g;

    public FaceModTests()
    {
        // These axes are static and shared by all tests, so they are reset before the Game is
        // built. StartedAsTheLoaderDoes_HasDefaultSettings then expects EffFwd 0 and EffUp 2.
        FaceMod.AutoFwd = FaceMod.AutoUp = -1;
        g = new Game();
    }

    string Do(params string[] lines)
    {
        StringWriter w = new StringWriter();
        TextWriter old = Console.Out;
        // Redirecting Console.Out captures everything the commands print, and the finally block
        // restores the real output even if a command throws.
        Console.SetOut(w);
        try { foreach (string l in lines) g.Do(l); }
        finally { Console.SetOut(old); }
        return w.ToString();
    }

    /// <summary>
    /// Counts the faces the mod is tracking, read through the Game's mod cast to FaceMod.
    /// </summary>
    int Faces => ((FaceMod)g.Mod).faces.Count;
    Transform Part(string who, string part) => Game.Find(g.Face(who), part);
    bool Shown(string who, string part) => Part(who, part).GetComponent<Renderer>().enabled;
    float Y(string who, string part) => Part(who, part).localPosition.y;
    // Gap between the lips at the middle (0 while the lower lip is hidden), corner lift, brow tilt.
    float Open(string who) => Shown(who, "LipL6") ? Y(who, "LipU6") - Y(who, "LipL6") : 0f;
    /// <summary>
    /// Positive when the mouth corners sit above the middle. For example, corners at 0.05 and 0.07
    /// with the middle at 0 give 0.06.
    /// </summary>
    float Smile(string who) => (Y(who, "LipU0") + Y(who, "LipU12")) / 2f - Y(who, "LipU6");
    /// <summary>
    /// Compares the height of one end of the right brow with the other end.
    /// </summary>
    float Frown(string who) => Y(who, "BrowR6") - Y(who, "BrowR0");

    SkinnedMeshRenderer HeadMesh() => Game.Find(g.Objects["bob"].transform, "actor_head_skinnedMesh").GetComponent<SkinnedMeshRenderer>();

    float MaxOpen(string who, float seconds)
    {
        float m = 0f;
        // One second gives 60 steps of 0.0167. The peak is kept because a talking or running mouth
        // opens and closes between frames.
        for (int i = 0; i < seconds * 60f; i++) { Do("run 0.0167"); m = Math.Max(m, Open(who)); }
        return m;
    }

    // How far the lips and brows stray from a sphere of radius 0.5 around c (face units).
    static float Off(Transform face, Vector3 c)
    {
        // Returns the largest gap, over LipU and Brow children only, between a part's distance
        // from c and 0.52. A part 0.53 from c gives 0.01.
        float m = 0f;
        for (int i = 0; i < face.childCount; i++)
        {
            Transform p = face.GetChild(i);
            if (p.name.StartsWith("LipU") || p.name.StartsWith("Brow"))
                m = Math.Max(m, Math.Abs((p.localPosition - c).magnitude - 0.52f));
        }
        return m;
    }

    [Fact]
    public void StartedAsTheLoaderDoes_HasDefaultSettings()
    {
        Assert.True(FaceMod.PEnabled.Value);
        Assert.False(FaceMod.PManual.Value);
        Assert.Equal(100f, FaceMod.PHitThr.Value);
        Assert.Equal(new[] { 0.41f, 0.05f, 0.5f, 1f }, new[] { FaceMod.PCenterY.Value, FaceMod.PCenterZ.Value, FaceMod.PRadius.Value, FaceMod.PSize.Value });
        Assert.True(FaceMod.PMouthY.Value < 0f && FaceMod.PBrowY.Value > 0f);
        Assert.Equal(0, FaceMod.EffFwd);
        Assert.Equal(2, FaceMod.EffUp);
    }

    [Fact]
    public void CharactersAndBallGetFaces_HeadlessOneIsWarnedOnce()
    {
        // ghost has no head, and its warning must appear exactly once over 3 s of frames, not once
        // per frame.
        string log = Do("actor bob", "ball ball", "actor ghost nohead", "run 3");
        Assert.Equal(2, Faces);
        Assert.NotNull(g.Face("bob"));
        Assert.NotNull(g.Face("ball"));
        Assert.Null(g.Face("ghost"));
        Assert.Single(Regex.Matches(log, "'ghost' - nie znaleziono kosci glowy"));

        // Characters added after the first frames still get a face within about a second.
        Do("actor late", "run 1.1");
        Assert.NotNull(g.Face("late"));
    }

    [Fact]
    public void CalibrationPutsFaceToTheFront_F6TurnsItRound()
    {
        Do("actor bob", "run 0.1");
        Transform face = g.Face("bob"), head = face.parent;
        // A world forward z above 0.99 means the face looks along world +z after calibration.
        Assert.True(face.TransformDirection(Vector3.forward).z > 0.99f);

        Do("key F6", "run 0.1");
        Assert.True(face.TransformDirection(Vector3.forward).z < -0.99f);
        // After the turn, the lips and brows still lie on the sphere around the head mesh's bounds
        // centre.
        Assert.True(Off(face, face.InverseTransformPoint(HeadMesh().bounds.center)) < 0.015f);

        // In manual mode F6 turns the manual axis.
        Do("set Manual true", "run 0.1");
        // In manual mode the face follows the head's own forward axis, and F6 flips it to the
        // head's back.
        Assert.True(Vector3.Dot(face.TransformDirection(Vector3.forward), head.TransformDirection(Vector3.forward)) > 0.99f);
        Do("key F6", "run 0.1");
        Assert.True(Vector3.Dot(face.TransformDirection(Vector3.forward), head.TransformDirection(Vector3.back)) > 0.99f);
    }

    [Fact]
    public void FaceSitsOnTheHeadMesh_FallsBackToTheSphereWithoutOne()
    {
        Do("actor bob", "run 0.1");
        Transform face = g.Face("bob");
        SkinnedMeshRenderer sr = HeadMesh();
        Vector3 sphere = new Vector3(0f, 0.41f, 0.05f);
        Assert.True(Off(face, face.InverseTransformPoint(sr.bounds.center)) < 0.015f);
        // The face is fitted to the mesh centre, which is more than 0.05 away from the default
        // sphere at (0, PCenterY, PCenterZ).
        Assert.True(Off(face, sphere) > 0.05f);

        UnityEngine.Object.Destroy(sr.gameObject);
        // Setting Size again makes the face rebuild without the destroyed mesh, so it falls back
        // to the fixed sphere.
        Do("set Size 1", "run 0.1");
        Assert.True(Off(face, sphere) < 0.015f);
    }

    [Fact]
    public void StateFaces()
    {
        Do("actor bob", "velocity bob chest 4 0 0", "velocity bob leftHand 4 0 0", "velocity bob rightHand 4 0 0", "state bob running");
        // Running at speed 4 only moves the mouth a little, between 0.03 and 0.1, not the full hit
        // opening.
        Assert.InRange(MaxOpen("bob", 1f), 0.03f, 0.1f);

        Do("state bob falling", "run 1");
        Assert.True(Open("bob") > 0.2f);

        Do("state bob driving", "run 1");
        // Open reads 0 here because the lower lip is hidden.
        Assert.Equal(0f, Open("bob"));
        Assert.True(Smile("bob") > 0.045f);

        Do("state bob unconscious", "run 1");
        Assert.True(Shown("bob", "Tongue") && Open("bob") > 0.08f);

        Do("state bob dead", "run 1");
        Assert.True(Shown("bob", "Tongue") && Smile("bob") < -0.03f);
    }

    [Fact]
    public void HitOpensTheMouthForAMoment()
    {
        // Body speeds of 10 after half a second count as a hit. One more second closes the mouth
        // again.
        Do("actor bob", "run 0.5", "velocity bob chest 10 0 0", "velocity bob leftHand 10 0 0", "velocity bob rightHand 10 0 0", "run 0.2");
        Assert.True(Open("bob") > 0.2f);
        Do("run 1");
        Assert.Equal(0f, Open("bob"));
    }

    [Fact]
    public void LandingHitIsLighterThanAFullHit()
    {
        Do("actor bob", "run 0.1", "state bob falling", "run 0.5",
            "state bob standing", "velocity bob chest 10 0 0", "velocity bob leftHand 10 0 0", "velocity bob rightHand 10 0 0", "run 0.2");
        // A hit right after falling opens the mouth to 0.16–0.2, less than the plain hit's more
        // than 0.2.
        Assert.InRange(Open("bob"), 0.16f, 0.2f);
    }

    [Fact]
    public void PunchMakesTheFaceAngry()
    {
        Do("actor bob", "run 0.1", "velocity bob rightHand 8 0 0", "run 0.3");
        Assert.True(Frown("bob") > 0.04f && Shown("bob", "Teeth"));
        Do("velocity bob rightHand 0 0 0", "run 1");
        Assert.True(Frown("bob") < 0.01f);
    }

    [Fact]
    public void AngerComesBeforeStrain()
    {
        Do("actor bob", "run 0.1", "flag bob isGrabbing on", "run 0.5");
        // Grabbing alone frowns without showing teeth. Adding a punch then shows the teeth.
        Assert.True(Frown("bob") > 0.03f && !Shown("bob", "Teeth"));
        Do("flag bob isPunching on", "run 0.5");
        Assert.True(Shown("bob", "Teeth"));
    }

    [Fact]
    public void TalkingMovesTheMouth()
    {
        Do("actor bob", "run 0.1");
        Assert.Equal(0f, MaxOpen("bob", 0.5f));
        Do("voice bob on");
        Assert.True(MaxOpen("bob", 1f) > 0.12f);
    }

    [Fact]
    public void KnockoutMakesTheOthersLaughForAWhile()
    {
        Do("actor bob", "actor tom", "run 0.2", "state bob unconscious", "run 0.5");
        Assert.True(Open("tom") > 0.1f && Smile("tom") > 0.045f);
        Do("run 2");
        Assert.Equal(0f, Open("tom"));
    }

    [Fact]
    public void F7PlaysTheNextEmoteOnAllFaces()
    {
        Do("actor bob", "ball ball", "run 0.1");
        // Do returns the captured output, which names the emote F7 started.
        Assert.Contains("Grin", Do("key F7", "run 0.5"));
        Assert.True(Shown("bob", "Teeth") && Shown("ball", "Teeth"));
        Assert.Contains("Laugh", Do("key F7", "run 3.5"));
        Assert.False(Shown("bob", "Teeth"));
    }

    [Fact]
    public void EnabledOffHidesAndOnShows()
    {
        Do("actor bob", "run 0.1", "set Enabled false", "run 0.1");
        Assert.Equal("bob: twarz ukryta\n", g.Show("bob"));
        Do("set Enabled true", "run 0.1");
        Assert.True(g.Face("bob").gameObject.activeSelf);
    }

    [Fact]
    public void RemovedCharactersAndANewSceneDropTheirFaces()
    {
        Do("actor bob", "actor tom", "run 0.1");
        Material b = Part("bob", "Mouth").GetComponent<Renderer>().sharedMaterial;
        Material t = Part("tom", "Mouth").GetComponent<Renderer>().sharedMaterial;
        Do("remove bob", "run 0.1");
        Assert.Equal(1, Faces);
        // Unity's == treats a destroyed Material as null, so this shows bob's material was
        // destroyed with his face while tom's was kept.
        Assert.True(b == null && t != null);
        Do("scene");
        Assert.Equal(0, Faces);
        Assert.True(t == null);
    }
}
