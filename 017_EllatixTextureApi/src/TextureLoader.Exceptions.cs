/*
 * Declares a message-only exception for texture-specific errors.
 */
using System;

namespace Ellatix.TextureApi;

public class TextureException(string message) : Exception(message);
