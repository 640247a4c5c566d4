namespace AssetOnlineLauncher;

public static class LauncherSettings
{
    /// <summary>
    /// Public release-signing keys (RSA, .NET XML form). This is the development key, whose private
    /// half the stand-in publisher holds; a real release replaces it.
    /// </summary>
    public static readonly IReadOnlyList<string> TrustedKeys = new[]
    {
        "<RSAKeyValue><Modulus>zs1kWPqpLfJGsAG+EUrnXyUdS/mjVQvikJ7QQ1XjjFzZtDz4NKjfLKBwz70eZF5GfKIb4KjyT0KUwyWRwCCwB8/f+t1Wt/IXxBZsS6TzQlvIhBiZIIckhr+a49QqJp0pvGAysvYUUA6OW0iZYsExdRdb1ZBajHD6bHVCkgXZKncZan1JfOCSwrPNcxQsUE/MmmHbfNMJh4OuW0tM4za8ucugTxBiv1yMq/u1j7AIudNh4BVtvE1m0TPeamt3W8hVs8SqhMbpdk/KLcAIwRXdcvvweYK8fen622V7LxYHa/4UrTC7bAlbCyjk5E8S3XrDgM6QeTbRYE7gRXglKkTQgMa2drVfN5FQ8ULMCOnIxUSLj4IKmAPGk7VINrlg8iXVTMDNB/FOokhpwoqTWDXU0cXW2kU2tnCpXpsMv2zshqLa+oOQ9i4iaRty9tg1rYqCXaSBcOXmjEQOmUB9HFf6BpSJIQffBly4lz0itIzqHQBAW/x0SVghnBI1t1ClGV3t</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
    };
}
