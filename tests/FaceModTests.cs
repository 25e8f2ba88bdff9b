using System;
using System.Reflection;
using GBFaces;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FaceModTests
{
    [Fact]
    public void StartedAsTheLoaderDoes_HasDefaultSettings()
    {
        MelonInfoAttribute info = typeof(FaceMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();

        Assert.Equal("GBFaces", info.Name);
        Assert.True(FaceMod.PEnabled.Value);
        Assert.False(FaceMod.PManual.Value);
        Assert.Equal(100f, FaceMod.PHitThr.Value);
        Assert.Equal(new[] { 0.41f, 0.05f, 0.5f, 1f }, new[] { FaceMod.PCenterY.Value, FaceMod.PCenterZ.Value, FaceMod.PRadius.Value, FaceMod.PSize.Value });
        Assert.True(FaceMod.PMouthY.Value < 0f && FaceMod.PBrowY.Value > 0f);
        Assert.Equal(0, FaceMod.EffFwd);
        Assert.Equal(2, FaceMod.EffUp);
    }
}
