using System;
using Xunit;

public class MessengerTests
{
	[Fact]
	public void ListenersReceiveUntilRemoved()
	{
		int total = 0;
		Callback<int> add = v => total += v;
		Messenger<int>.AddListener("TestAdd", add);
		Messenger<int>.Broadcast("TestAdd", 3);
		Messenger<int>.RemoveListener("TestAdd", add);
		Messenger<int>.Broadcast("TestAdd", 4);
		Assert.Equal(3, total);
	}

	[Fact]
	public void SignatureMismatchIsRefused()
	{
		Callback<string> listener = s => { };
		Messenger<string>.AddListener("TestSig", listener);
		Assert.Throws<ListenerException>(() => Messenger<int>.AddListener("TestSig", v => { }));
		Assert.Throws<BroadcastException>(() => Messenger.Broadcast("TestSig"));
		Messenger<string>.RemoveListener("TestSig", listener);
	}

	[Fact]
	public void OnlyRequireListenerModeFailsWithoutListener()
	{
		Messenger<float>.Broadcast("TestNobody", 1f);
		Assert.Throws<BroadcastException>(() => Messenger<float>.Broadcast("TestNobody", 1f, MessengerMode.REQUIRE_LISTENER));
		Callback listener = () => { };
		Messenger.AddListener("TestGone", listener);
		Messenger.RemoveListener("TestGone", listener);
		Assert.Throws<BroadcastException>(() => Messenger.Broadcast("TestGone", MessengerMode.REQUIRE_LISTENER));
	}
}
