/*
 * Serializable pair of token and url strings read from JSON.
 */
using System;

[Serializable]
public class LivekitTokenResponse
{
    public string token;
    public string url;
}
