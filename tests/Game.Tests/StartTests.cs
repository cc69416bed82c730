using UnityEngine;
using Xunit;

/// <summary>The debug screens and the way from the hardware check to login.</summary>
public class StartTests
{
	[Fact]
	public void SafeNumbersScreenShowsTypedNumbersWithTheirBytes()
	{
		Play.Start("scene", "SafeNumbersTest");
		Play.Frames(2);
		// The int field starts at "0", parsed over the 42 on the first pass.
		Assert.Contains("Get value: 0\nb0: 0", Play.Screen);

		Play.Do("type 0 1.5");
		Play.Do("type 1 258");
		// 1.5f is 0x3FC00000; 258 is 0x00000102, lowest byte first.
		Assert.Contains("Get value: 1.5\nb0: 0\nb1: 0\nb2: 192\nb3: 63", Play.Screen);
		Assert.Contains("Get value: 258\nb0: 2\nb1: 1\nb2: 0\nb3: 0", Play.Screen);

		Play.Do("type 0 abc");
		Assert.Contains("Get value: 1.5\n", Play.Screen);
		Assert.Contains("Get value: 258\n", Play.Screen);
		Assert.Contains("[t0] abc", Play.Screen);
	}

	[Fact]
	public void SafeNumbersKeepNegativeAndExtremeValues()
	{
		foreach (int i in new[] { -1, int.MinValue, int.MaxValue, 0 })
			Assert.Equal(i, new SafeInt(i).val);
		foreach (float f in new[] { -0.5f, float.MaxValue, float.Epsilon, -1234.5f })
			Assert.Equal(f, new SafeFloat(f).val);
		SafeInt s = new SafeInt(7);
		s.val = -300;
		Assert.Equal(new byte[] { 0xD4, 0xFE, 0xFF, 0xFF }, new[] { s.b0, s.b1, s.b2, s.b3 });
	}

	[Fact]
	public void AnimationTestScreenSetsTheAnimatorsParameters()
	{
		Play.Start("scene", "TestAnimazioni");
		Play.Frames(2);
		Animator anim = Object.FindObjectOfType<TestAnimazioni>().anim;
		Assert.Equal(1f, anim.GetLayerWeight(1));

		Play.Do("slide 0 0.5");
		Play.Do("slide 1 -2");
		Play.Do("toggle 2");
		Assert.Equal(0.5f, anim.GetFloat("FrontBack"));
		Assert.Equal(-1f, anim.GetFloat("RightLeft"));
		Assert.True(anim.GetBool("Dead"));
		Assert.Equal(0f, anim.GetLayerWeight(1));
		Assert.Contains("[x2] Dead", Play.Screen);
	}

	[Fact]
	public void MainSceneGoesFromTheHardwareCheckToLogin()
	{
		// The client's launcher loads _main once the game is up to date.
		Play.StartIn("_main");
		Play.Until("[b");
		Assert.Contains("Shader model: 30", Play.Screen);
		Play.Until("Play as guest - no registration required");
		Assert.Contains("Username", Play.Screen);
		Assert.Contains("Login", Play.Screen);
		Assert.False(Play.Quitted);
	}
}
