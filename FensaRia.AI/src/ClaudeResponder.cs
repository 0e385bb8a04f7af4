/*
 * Streams a reply from the Anthropic Messages API for the chat history and turns it into
 * ReplyEvent values: text chunks and, when the latest turn carries a screenshot, at most one
 * proposed guide step parsed from a guide_step tool call. StreamReplyAsync converts the history to
 * turns and builds the request through BuildParameters, ToMessage and GuideStepTool. It reads the
 * streamed events through Wrap, which uses Map to turn library and network exceptions into
 * AssistantException. In a Hebrew conversation the text is held back until a chunk with Hebrew
 * letters arrives; if none ever does and the reply looks English, a second request translates it.
 * Each instance caches one client and rebuilds it when the stored key changes, and the static
 * Diagnostics hook receives request, usage and error lines.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Beta;
using Anthropic.Models.Beta.Messages;
using FensaRia.Core.AI;
using FensaRia.Core.Chat;
using FensaRia.Core.Guide;
using FensaRia.Core.Text;

namespace FensaRia.AI;

/// <summary>
/// The Claude connection. Builds a <c>Messages</c> request (the history, the current screenshot, the grounding rules,
/// and a cached system prompt), streams the answer back as text chunks, and classifies every failure into an
/// <see cref="AssistantErrorKind"/>.
/// </summary>
public sealed class ClaudeResponder : IAssistantResponder, IDisposable
{
    /// <summary>
    /// Beta flag sent together with the Fallbacks setting in BuildParameters, only for models that
    /// ModelCatalog reports as supporting server-side fallback.
    /// </summary>
    private const string FallbackBeta = "server-side-fallback-2026-07-01";

    /// <summary>
    /// Default base address for CreateClient, used whenever FENSARIA_API_URL is not set.
    /// </summary>
    internal const string ApiBaseUrl = "https://api.anthropic.com";

    private readonly IApiKeyStore keyStore;
    /// <summary>
    /// The providers are read on every request, so a model or mode change in settings applies to
    /// the next reply without rebuilding this object.
    /// </summary>
    private readonly Func<string> modelProvider;
    /// <summary>
    /// When this provider is null the Do-it mode counts as Off; when stepModelProvider is null,
    /// StepModelFor receives null.
    /// </summary>
    private readonly Func<DoItMode>? doItModeProvider;
    private readonly Func<string?>? stepModelProvider;

    /// <summary>
    /// The cached client and the key it was built with. GetClient replaces both together when the
    /// stored key differs, and Dispose releases the client.
    /// </summary>
    private AnthropicClient? _client;
    private string? _clientKey;

    /// <summary>Called with a one-line description of each API request and its token usage, so the shell can log
    /// whether the stable prefix is being written exactly once per conversation.</summary>
    public static Action<string>? Diagnostics { get; set; }

    public ClaudeResponder(IApiKeyStore keyStore, Func<string> modelProvider, Func<DoItMode>? doItModeProvider = null,
        Func<string?>? stepModelProvider = null)
    {
        this.keyStore = keyStore;
        this.modelProvider = modelProvider;
        this.doItModeProvider = doItModeProvider;
        this.stepModelProvider = stepModelProvider;
    }

    public async IAsyncEnumerable<ReplyEvent> StreamReplyAsync(IReadOnlyList<ChatMessage> history,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var turns = ConversationBuilder.Build(history, 24);
        // Only the last visible user message decides the language. RightToLeft is the fallback
        // passed to DetectOr, so Hebrew is the default when no direction is found.
        var isHebrew = TextDirection.DetectOr(history.LastOrDefault(m => m.Role == ChatRole.User && !m.IsHidden)?.Text,
                           TextDir.RightToLeft) == TextDir.RightToLeft;
        // An empty turn list ends the stream before the key is checked or any request is made.
        if (turns.Count == 0) yield break;
        // GetClient throws MissingKey here if the stored key fails the format check, before any
        // network call.
        var client = GetClient(isHebrew);
        // Only a screenshot on the latest turn makes BuildParameters offer the guide_step tool.
        // The same flag decides whether a fallback Wait step is produced at the end.
        var hasCurrentScreen = turns[^1].Screen != null;
        // A hidden last user message marks an automatic follow-up, which BuildParameters sends to
        // the step model or runs at low effort.
        var isFollowUp = history.LastOrDefault(m => m.Role == ChatRole.User)?.IsHidden ?? false;
        var model = ModelCatalog.Normalize(modelProvider());
        var doIt = doItModeProvider?.Invoke() ?? DoItMode.Off;
        var stepModel = ModelCatalog.StepModelFor(model, stepModelProvider?.Invoke());
        var parameters = BuildParameters(turns, model, doIt, isHebrew, isFollowUp, stepModel);
        Diagnostics?.Invoke(
            $"request: model={parameters.Model} followUp={isFollowUp} turns={turns.Count}");

        string? payloadError = null;
        GuideStep? step = null;
        var text = new StringBuilder();
        // Non-null only for Hebrew replies, and only until the first chunk with a Hebrew letter;
        // after the flush, later chunks are yielded directly.
        var hebrewText = isHebrew ? new StringBuilder() : null;

        string? stop = null;

        // Both stay null outside a tool_use block, so the null-conditional append below drops
        // input JSON deltas from any other block.
        StringBuilder? toolInput = null;
        string? toolName = null;

        await using var enumerator = Wrap(client.Beta.Messages.CreateStreaming(parameters, cancellationToken), isHebrew)
            .GetAsyncEnumerator(cancellationToken);
        while (await enumerator.MoveNextAsync())
        {
            var ev = enumerator.Current;
            // The message start carries the input and cache token counts; output tokens arrive
            // later with the stop reason.
            if (ev.TryPickStart(out var start))
                Diagnostics?.Invoke(
                    $"usage: input={start.Message.Usage.InputTokens} cache read={start.Message.Usage.CacheReadInputTokens} cache write={start.Message.Usage.CacheCreationInputTokens}");
            else if (ev.TryPickContentBlockStart(out var blockStart))
            {
                if (blockStart.ContentBlock.TryPickBetaToolUse(out BetaToolUseBlock? tool))
                {
                    // A new tool block starts a fresh input buffer, and its name is kept for the
                    // check at block stop.
                    toolName = tool.Name;
                    toolInput = new StringBuilder();
                }
            }
            else if (ev.TryPickContentBlockDelta(out var delta))
            {
                if (delta.Delta.TryPickText(out BetaTextDelta? textDelta))
                {
                    // Every text chunk goes into text, even while buffered, so the step parser and
                    // the fallback Wait step see the whole spoken reply.
                    text.Append(textDelta.Text);
                    if (hebrewText == null)
                    {
                        yield return new TextDelta(textDelta.Text);
                    }
                    else
                    {
                        hebrewText.Append(textDelta.Text);
                        // Example: chunks "OK, " and then one containing Hebrew letters. The first
                        // chunk is held, and the second releases "OK, " plus itself as a single
                        // delta.
                        if (!HasHebrew(textDelta.Text)) continue;

                        yield return new TextDelta(hebrewText.ToString());
                        hebrewText = null;
                    }
                }
                else if (delta.Delta.TryPickInputJson(out BetaInputJsonDelta? partialJson))
                    toolInput?.Append(partialJson.PartialJson);
            }
            else if (ev.TryPickContentBlockStop(out _))
            {
                // Only the first guide_step block is parsed, because a later one finds step
                // already set. Empty input becomes "{}" so the parser always gets a JSON object,
                // together with the text streamed so far.
                if (toolInput != null && toolName == "guide_step" && step == null)
                {
                    var result = GuideStepParser.Parse(toolInput.Length == 0 ? "{}" : toolInput.ToString(), text.ToString());
                    step = result.Step;
                    payloadError = result.Error;
                }

                // Reset at every block stop, so a text block never adds to a tool's input.
                toolInput = null;
                toolName = null;
            }
            else if (ev.TryPickDelta(out BetaRawMessageDeltaEvent? messageDelta))
            {
                var reason = messageDelta.Delta.StopReason;
                if (reason != null)
                {
                    // The last reported stop reason wins. The output token count is logged only on
                    // delta events that carry a reason.
                    stop = NormalizeStopReason(reason.ToString());
                    Diagnostics?.Invoke($"usage: output={messageDelta.Usage.OutputTokens}");
                }
            }
        }

        // Refusal and max-token stops throw only after the stream ends. Text already yielded for a
        // non-Hebrew reply stays with the caller, while a still-buffered Hebrew reply is never
        // yielded. Other reasons fall through.
        switch (stop)
        {
            case "refusal":
                throw new AssistantException(AssistantErrorKind.Refused,
                    AssistantException.MessageFor(AssistantErrorKind.Refused, isHebrew));
            case "maxtokens":
                throw new AssistantException(AssistantErrorKind.MaxTokens,
                    AssistantException.MessageFor(AssistantErrorKind.MaxTokens, isHebrew));
        }

        // Reached only when no chunk ever contained a Hebrew letter, because flushing sets the
        // buffer to null.
        if (hebrewText is { Length: > 0 })
        {
            var reply = hebrewText.ToString();
            // When the step is a Do action in Agent mode, no translation request is made and the
            // buffered reply is yielded as it is.
            var agentActing = step?.Action == StepAction.Do && doItModeProvider?.Invoke() == DoItMode.Agent;
            if (LooksEnglish(reply) && !agentActing)
            {
                Diagnostics?.Invoke("language guard: translating an English reply to Hebrew");
                reply = await TranslateToHebrewAsync(client, reply,
                    ModelCatalog.Normalize(modelProvider()), cancellationToken);
            }

            yield return new TextDelta(reply);
        }

        // If guide_step input failed to parse and a screenshot was sent, the caller still gets a
        // step: a Wait step whose text is the whole reply, with no target.
        if (step != null) yield return new StepProposed(step);
        else if (hasCurrentScreen && payloadError != null)
            yield return new StepProposed(new GuideStep(text.ToString(), StepAction.Wait, null, null, null));
    }

    /// <summary>
    /// Hebrew letters here are alef through tav, U+05D0 to U+05EA. Vowel points and other marks in
    /// the Hebrew block don't count.
    /// </summary>
    internal static bool HasHebrew(string text) => text.Any(c => c is >= '\u05D0' and <= '\u05EA');

    /// <summary>
    /// Example: "Click Settings" has 13 ASCII letters and no Hebrew, so it counts as English, while
    /// "OK" with 2 letters does not.
    /// </summary>
    internal static bool LooksEnglish(string text) => !HasHebrew(text) && text.Count(char.IsAsciiLetter) >= 12;

    /// <summary>Makes one small request to translate <paramref name="text"/> and returns the Hebrew,
    /// falling back to the original text on any failure or a result without Hebrew letters.</summary>
    private static async Task<string> TranslateToHebrewAsync(AnthropicClient client, string text, string model,
        CancellationToken ct)
    {
        try
        {
            // No tools, cache mark or history: just the text under a fixed system instruction,
            // capped at 2000 output tokens.
            var parameters = new MessageCreateParams
            {
                Model = model,
                MaxTokens = 2000,
                System = "Translate the user's message to simple, friendly Hebrew. Keep names of buttons, apps and sites as they are. Output only the translation, nothing else.",
                Messages = [new BetaUserMessageParam { Content = text }]
            };
            var sb = new StringBuilder();
            // Only text deltas are collected; every other event, including the stop reason, is
            // ignored.
            await foreach (var ev in client.Beta.Messages.CreateStreaming(parameters, ct))
                if (ev.TryPickContentBlockDelta(out var d) &&
                    d.Delta.TryPickText(out BetaTextDelta? td))
                    sb.Append(td.Text);

            var translated = sb.ToString().Trim();
            // A translation without any Hebrew letter falls back to the original text.
            return HasHebrew(translated) ? translated : text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure leaves the English reply in place.
            return text;
        }
    }

    internal static MessageCreateParams BuildParameters(IReadOnlyList<Turn> turns, string model,
        DoItMode doIt = DoItMode.Off, bool? hebrew = null, bool followUp = false, string? stepModel = null)
    {
        var hasCurrentScreen = turns.Count > 0 && turns[^1].Screen != null;

        // The cache breakpoint sits on the second-to-last turn; only conversations of 3 to 23 turns get one.
        var cacheAt = turns.Count is >= 3 and < 24 ? turns.Count - 2 : -1;
        // Example: with 5 turns cacheAt is 3, so the fourth turn carries the cache mark and the
        // last turn, which holds the new screenshot, stays outside the cached prefix. With 2 or 24
        // turns no message is marked.
        var messages = turns.Select((t, i) => ToMessage(t, i == cacheAt)).ToList();

        // Follow-up steps go to the step model when it differs; otherwise they run at low effort.
        var effort = Effort.Medium;
        // Example: for a follow-up with model A and step model B, the request uses B at Medium
        // effort. When the step model is null or equal to A, it uses A at Low effort.
        if (followUp && stepModel != null && stepModel != model)
            model = stepModel;
        else if (followUp) effort = Effort.Low;
        // The system prompt always carries an ephemeral cache mark, so it stays in the cached
        // prefix even when no message is marked.
        var prompt = GuidePrompts.SystemPromptFor(doIt) + GuidePrompts.LanguageRule(hebrew);
        var parameters = new MessageCreateParams
        {
            Model = model,
            MaxTokens = 16000,
            System =
            new List<BetaTextBlockParam>
            {
                new()
                {
                    Text = prompt,
                    CacheControl = new BetaCacheControlEphemeral()
                }
            },
            OutputConfig = new BetaOutputConfig { Effort = effort },
            Messages = messages
        };

        // Without a screenshot the request has no tools, so no guide step can come back. Acting is
        // allowed in any Do-it mode except Off, and batching only in Agent mode.
        if (hasCurrentScreen) parameters = parameters with { Tools = [GuideStepTool(doIt != DoItMode.Off, doIt == DoItMode.Agent)] };

        // Checked against the model actually sent, which may be the step model chosen above.
        if (ModelCatalog.SupportsServerSideFallback(model))
        {
            parameters = parameters with
            {
                Betas = [FallbackBeta],
                Fallbacks = new Default()
            };
        }

        return parameters;
    }

    private static BetaMessageParam ToMessage(Turn t, bool cache = false)
    {
        if (t.Role == TurnRole.Assistant)
        {
            // An uncached assistant turn goes as a plain string. A cached one needs a content
            // block list, because the cache mark attaches to a block.
            if (!cache) return new BetaAssistantMessageParam { Content = t.Text };
            List<BetaContentBlockParam> cached =
            [
                new BetaTextBlockParam { Text = t.Text, CacheControl = new BetaCacheControlEphemeral() }
            ];
            return new BetaAssistantMessageParam { Content = cached };
        }

        var screen = t.Screen;
        // A user turn without a screenshot is sent as plain text.
        if (screen == null) return new BetaUserMessageParam { Content = t.Text };

        // Image first, then the text.
        List<BetaContentBlockParam> content =
        [
            new BetaImageBlockParam
            {
                // The PNG bytes are sent base64-encoded as an inline image source, placed before
                // the text block.
                Source = new BetaBase64ImageSource
                {
                    Data = Convert.ToBase64String(screen.Png),
                    MediaType = MediaType.ImagePng,
                }
            },
            new BetaTextBlockParam { Text = screen.Describe() + "\nUser: " + t.Text }
        ];
        return new BetaUserMessageParam { Content = content };
    }

    internal static BetaTool GuideStepTool(bool canAct = false, bool canBatch = false)
    {
        // Every property schema is an anonymous object serialized by Schema; @enum escapes the C#
        // keyword so it serializes as "enum". Only "action" is required.
        var properties = new Dictionary<string, JsonElement>
        {
            ["action"] = Schema(new
            {
                type = "string",
                @enum = canAct ? new[] { "point", "wait", "done", "do" } : new[] { "point", "wait", "done" },
                description = canAct
                    ? "point: highlight a control for the user to use. do: perform one action yourself (see operation). wait: nothing to target yet. done: the task is complete."
                    : "point: highlight a control. wait: nothing to point at yet (the user must open something first, or answer). done: the task is complete."
            }),
            ["element_id"] = Schema(new
            {
                type = "string",
                description = "Id from the UI element list, such as \"e12\". Preferred."
            }),
            ["box"] = Schema(new
            {
                type = "object",
                description = "Only if the control isn't in the element list: a tight box around it, in screenshot pixels.",
                properties = new
                {
                    x = new { type = "integer" },
                    y = new { type = "integer" },
                    w = new { type = "integer" },
                    h = new { type = "integer" },
                },
                required = new[] { "x", "y", "w", "h" },
            }),
            ["caption"] = Schema(new
            {
                type = "string",
                description = "Very short label shown by the highlight, in the user's language, at most 6 words, e.g. \"לחצו כאן ← הגדרות\".",
            }),
            ["next_hint"] = Schema(new
            {
                type = "string",
                description = "What the screen should show after this step.",
            }),
        };

        // canAct adds "do" to the action enum above, along with the operation, text and keys
        // fields that only a Do step uses.
        if (canAct)
        {
            properties["operation"] = Schema(new
            {
                type = "string",
                @enum = new[] { "click", "right_click", "type", "key" },
                description = "Only with action \"do\". click: click the target. right_click: click the target with the right mouse button, which opens its context menu. type: click the target field and type text. key: press a key chord.",
            });
            properties["text"] = Schema(new
            {
                type = "string",
                description = "For type: the text to type (at most 500 characters). End it with \\n to press Enter after it (an address, a search). Never passwords.",
            });
            properties["keys"] = Schema(new
            {
                type = "string",
                description = "For key: e.g. \"Enter\", \"Tab\", \"Esc\", \"Ctrl+S\", \"Win+I\". Backspace or Delete: only to erase a character in the field you are typing in.",
            });
        }

        // BuildParameters sets canBatch only in Agent mode, which also sets canAct, so "then"
        // always appears alongside operation. Each item requires only operation, and at most 12
        // items are allowed.
        if (canBatch)
        {
            properties["then"] = Schema(new
            {
                type = "array",
                maxItems = 12,
                description = "Only with action \"do\": more actions to perform right after the first one, in order, without looking at the screen in between. Use it when every control you need is already visible in this screenshot and stays where it is (calculator buttons, fields of one form). The app looks again after the last one.",
                items = new
                {
                    type = "object",
                    properties = new
                    {
                        operation = new
                        {
                            type = "string",
                            @enum = new[] { "click", "right_click", "type", "key" },
                        },
                        element_id = new { type = "string" },
                        box = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>()
                            {
                                ["x"] = new { type = "integer" },
                                ["y"] = new { type = "integer" },
                                ["w"] = new { type = "integer" },
                                ["h"] = new { type = "integer" },
                            },
                            required = new[] { "x", "y", "w", "h" },
                        },
                        text = new { type = "string" },
                        keys = new { type = "string" },
                        caption = new
                        {
                            type = "string",
                            description = "2 to 5 words for the status line, in the user's language.",
                        },
                    },
                    required = new[] { "operation" },
                },
            });
        }

        // The name must match the "guide_step" check in StreamReplyAsync, which is the only tool
        // name parsed into a step.
        return new BetaTool
        {
            Name = "guide_step",
            Description = "Show the user the next step on their real screen: highlight one control and show a short caption next to it,\n" +
                          "or (only when \"do it for me\" is on) perform one action. Call this exactly once per reply when a screenshot was\n" +
                          "provided, after your spoken text.",
            InputSchema = new InputSchema
            {
                Properties = properties,
                Required = ["action"]
            }
        };
    }

    /// <summary>
    /// Serializes with default JsonSerializer options, so property names keep their C# spelling,
    /// such as element_id and next_hint.
    /// </summary>
    private static JsonElement Schema(object o) => JsonSerializer.SerializeToElement(o);

    /// <summary>A tiny validation request: fetch the configured model, succeed with its display name.</summary>
    public static async Task<(bool ok, string message)> TestConnectionAsync(string apiKey, string model,
        CancellationToken ct = default)
    {
        // Uses its own client for the given key, disposed on return, independent of the cached
        // client and the key store.
        try
        {
            using var client = CreateClient(apiKey);
            var info = await client.Models.Retrieve(ModelCatalog.Normalize(model), null, ct);
            return (true, info.DisplayName);
        }
        catch (Exception ex)
        {
            // Errors are mapped as streaming errors are, always with English messages. NotFound is
            // reworded to name the model as it was passed in.
            var mapped = Map(ex, hebrew: false);
            var message = mapped.Kind == AssistantErrorKind.NotFound
                ? $"Model '{model}' was not found."
                : mapped.Message;
            return (false, message);
        }
    }

    private AnthropicClient GetClient(bool hebrew)
    {
        // The key is loaded on every call, so a newly saved key takes effect on the next request.
        var key = keyStore.Load();
        if (!ApiKeyFormat.LooksValid(key))
            throw new AssistantException(AssistantErrorKind.MissingKey,
                AssistantException.MessageFor(AssistantErrorKind.MissingKey, hebrew));

        // The client is reused while the key is unchanged; a new key disposes the old client
        // first.
        if (_client == null || _clientKey != key)
        {
            _client?.Dispose();
            _client = CreateClient(key);
            _clientKey = key;
        }

        return _client;
    }

    /// <summary>A client for the public Anthropic API with the given key; FENSARIA_API_URL, when set, replaces its address.</summary>
    internal static AnthropicClient CreateClient(string apiKey) =>
        new() { ApiKey = apiKey, BaseUrl = Environment.GetEnvironmentVariable("FENSARIA_API_URL") ?? ApiBaseUrl };

    /// <summary>
    /// C# does not allow yield return inside a try block that has a catch clause, so each item is
    /// fetched inside the try and yielded after it. Exceptions from MoveNextAsync are mapped, while
    /// cancellation and AssistantException pass through unchanged.
    /// </summary>
    private static async IAsyncEnumerable<T> Wrap<T>(IAsyncEnumerable<T> source, bool hebrew)
    {
        await using var enumerator = source.GetAsyncEnumerator();
        while (true)
        {
            bool more;
            T current = default!;
            try
            {
                more = await enumerator.MoveNextAsync();
                if (more) current = enumerator.Current;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not AssistantException)
            {
                throw Map(ex, hebrew);
            }
            if (!more) break;

            yield return current;
        }
    }

    internal static AssistantException Map(Exception ex, bool hebrew)
    {
        Diagnostics?.Invoke("api error: " + ex.GetType().Name + ": " + ex.Message);
        // Order matters: the credit-balance text check comes first, so a bad request whose message
        // mentions the credit balance becomes NoCredits rather than NotFound. Unauthorized and
        // forbidden both count as an invalid key, and any unlisted exception becomes Unknown.
        var kind = ex switch
        {
            _ when ex.Message.Contains("credit balance", StringComparison.OrdinalIgnoreCase) => AssistantErrorKind.NoCredits,
            AnthropicUnauthorizedException or AnthropicForbiddenException => AssistantErrorKind.InvalidKey,
            AnthropicRateLimitException => AssistantErrorKind.RateLimited,
            Anthropic5xxException => AssistantErrorKind.Overloaded,
            AnthropicBadRequestException or AnthropicNotFoundException => AssistantErrorKind.NotFound,
            AnthropicIOException or HttpRequestException => AssistantErrorKind.Network,
            _ => AssistantErrorKind.Unknown
        };

        // The original exception is kept as the inner exception; the message comes from MessageFor
        // in the chosen language.
        return new AssistantException(kind, AssistantException.MessageFor(kind, hebrew), ex);
    }

    /// <summary>
    /// Trims spaces and quotes from a stop reason, drops underscores and lowercases it, so that for example
    /// "max_tokens" becomes "maxtokens".
    /// </summary>
    internal static string? NormalizeStopReason(string? raw) =>
        raw?.Trim().Trim('"').Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    /// Only the cached client is disposed; clients created by TestConnectionAsync dispose
    /// themselves.
    /// </summary>
    public void Dispose() => _client?.Dispose();
}
