/*
 * Reads a download page's JavaScript without running it and turns it into a DownloadRequest: an
 * API endpoint plus the form fields to post. Tokenize is a small lexer that records, for each
 * token, its nesting depth and the index of its matching bracket. All other methods walk that
 * token list by index. ResolveDownload compares the source token by token against a reference
 * script. ParseDownloadScript finds one call with an object argument, then resolves the endpoint
 * and field values, following variables through EvaluateTokenSpan and ParseApiLocation. Nothing is
 * shared between calls; each one tokenizes afresh, and any shape that does not match is rejected
 * through Guard.Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;
using Drarivik.Update;

namespace Downloads;

internal static class DownloadLinkExtractor
{
    /// <summary>
    /// A jQuery script that runs down_p when Enter is pressed: it reads the pwd input and posts
    /// action, sign, kd and p as JSON to a URL. The literal words NONCE and ENDPOINT sit inside its
    /// string literals.
    /// </summary>
    internal const string PasswordTemplate = """
$(document).keyup(function(e){if(e.keyCode==13){down_p();}});
function down_p(){
  var kdns=1; var lanosso=''; var isngis=''; var isngis='NONCE';
  var pwd=document.getElementById('pwd').value;
  if(pwd==''||pwd==undefined||pwd==null){$(".passwdinput").focus();return false;}
  $.ajax({type:'post',url:'ENDPOINT',
    data:{'action':'downprocess','sign':isngis,'kd':kdns,'p':pwd,},
    dataType:'json',success:function(msg){
      var date=msg;var dom_down=date.dom;
      if(date.zt=='1'){
        $("#downajax").html("<a href="+dom_down+"/file/"+date.url+lanosso+" target=_blank rel=noreferrer>下载</a>");
        $("#passwddiv").hide();$("#filenajax").text(date.inf);
        document.title=date.inf;$(".n_box_des").show();$("#file").removeClass("filter");
      }else{$("#info").text(date.inf);};
    },error:function(){$("#info").html("失败，请刷新");}
  });
}
""";

    /// <summary>
    /// Accepts only a source whose tokens mirror the reference script one for one, except for two
    /// string slots. One slot yields the form value and the other the endpoint. The result has four
    /// fields: two fixed values from the table, the captured form value, and the caller's
    /// extraction code.
    /// </summary>
    internal static DownloadRequest ResolveDownload(
        string source,
        Uri baseUri,
        ProviderResolverRules rules,
        string extractionCode)
    {
        // The extraction code is validated before any tokenizing, so a bad code fails without
        // parsing the page.
        TransportCodec.ValidateExtractionCode(extractionCode);
        var actual = Tokenize(source);
        var expected = Tokenize(StringTable.TextEntry288());
        // Equal counts let the loop index actual[i] and expected[i] together without a bounds
        // check.
        Guard.Require(actual.Count == expected.Count, StringTable.TextEntry289());
        string? formValue = null;
        string? endpoint = null;
        for (var i = 0; i < expected.Count; i++)
        {
            var token = actual[i];
            var expectedToken = expected[i];
            // Matching kind, depth and pair forces an identical bracket structure. Escaped strings
            // are refused everywhere, so a captured value is exactly the raw text between its
            // quotes.
            Guard.Require(token.Kind == expectedToken.Kind &&
                          token.Depth == expectedToken.Depth &&
                          token.Pair == expectedToken.Pair &&
                          !token.Escaped, StringTable.TextEntry290());
            // The two capture slots are found by their literal value in the reference. If such a
            // slot occurred more than once, the last match would win.
            if (expectedToken.Kind == TokenKind.String && expectedToken.Value == StringTable.TextEntry291())
            {
                formValue = token.Value;
            }
            else if (expectedToken.Kind == TokenKind.String && expectedToken.Value == StringTable.TextEntry292())
            {
                endpoint = token.Value;
            }
            else
            {
                Guard.Require(token.Value == expectedToken.Value, StringTable.TextEntry289());
            }
        }

        // The form value must be 1 to 4096 characters, drawn only from ASCII letters, digits, '-',
        // '_' and '='.
        Guard.Require(
            formValue is { Length: > 0 and <= 4096 } &&
            formValue.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '='),
            StringTable.TextEntry293());
        // This checks the rules object, not the captured endpoint: the rules must list the action
        // used below and carry the expected gateway path.
        Guard.Require(
            endpoint is not null &&
            rules.DownloadActions.Contains(StringTable.TextEntry294()) &&
            rules.GatewayPath == StringTable.TextEntry295(),
            StringTable.TextEntry296());
        var apiEndpoint = ProviderResolver.Api(baseUri, endpoint!, rules);
        return new DownloadRequest(apiEndpoint, new Dictionary<string, string>
        {
            [StringTable.TextEntry297()] = StringTable.TextEntry294(),
            [StringTable.TextEntry298()] = formValue!,
            [StringTable.TextEntry299()] = StringTable.TextEntry300(),
            [StringTable.TextEntry301()] = extractionCode
        });
    }

    /// <summary>
    /// char.IsLetter accepts any Unicode letter, not only ASCII. Identifier continuation also
    /// allows ASCII digits.
    /// </summary>
    private static bool IsIdentifierStart(char c) =>
        char.IsLetter(c) || c is '$' or '_';

    /// <summary>
    /// ASCII digits only, with no decimal point: "1.5" lexes as Number "1", Symbol ".", Number "5".
    /// </summary>
    private static bool IsNumber(char c) =>
        c is >= '0' and <= '9';

    /// <summary>
    /// Input is limited to 1 to 65,536 characters, at most 16,384 tokens and nesting depth 32.
    /// Every symbol is a single character, so "==" becomes two "=" tokens; later checks rely on
    /// this by probing index+1 and index+2.
    /// </summary>
    private static List<Token> Tokenize(string source)
    {
        Guard.Require(source.Length > 0 && source.Length <= 65_536, StringTable.TextEntry302());
        var result = new List<Token>();
        // Holds the result indices of currently open brackets, so each closer can find its opener.
        var stack = new Stack<int>();
        var index = 0;
        while (index < source.Length)
        {
            var current = source[index];
            if (char.IsWhiteSpace(current))
            {
                index++;
                continue;
            }
            // A line comment is skipped up to, but not including, the line break, which the
            // whitespace branch then consumes.
            if (current == '/' &&
                index + 1 < source.Length &&
                source[index + 1] == '/')
            {
                index += 2;
                while (index < source.Length && source[index] is not ('\r' or '\n'))
                {
                    index++;
                }
                continue;
            }
            if (current == '/' &&
                index + 1 < source.Length &&
                source[index + 1] == '*')
            {
                // An unterminated block comment is rejected rather than silently running to the
                // end of input.
                var commentEnd = source.IndexOf(StringTable.TextEntry303(), index + 2, StringComparison.Ordinal);
                Guard.Require(commentEnd >= 0, StringTable.TextEntry304());
                index = commentEnd + 2;
                continue;
            }
            // Outside strings and comments, '/', '\\' and '`' are refused. That rules out
            // division, regex literals and template literals.
            Guard.Require(result.Count < 16_384 && current is not ('/' or '\\' or '`'),
                StringTable.TextEntry305());
            var start = index++;
            Token token;
            // Quoted strings may not span lines. A backslash skips the next character, so an
            // escaped quote does not close the string, and the token is marked Escaped. Escapes
            // are not decoded: 'a\'b' yields Value a\'b with Escaped true.
            if (current is '"' or '\'')
            {
                var escaped = false;
                var closed = false;
                while (index < source.Length)
                {
                    var inner = source[index++];
                    Guard.Require(inner is not ('\r' or '\n'), StringTable.TextEntry306());
                    if (inner == current)
                    {
                        closed = true;
                        break;
                    }
                    if (inner == '\\')
                    {
                        escaped = true;
                        Guard.Require(index < source.Length && source[index] is not ('\r' or '\n'),
                            StringTable.TextEntry307());
                        index++;
                    }
                }
                Guard.Require(closed, StringTable.TextEntry308());
                // By now index sits just past the closing quote, so this slice drops both quotes.
                token = new Token(TokenKind.String,
                    source[(start + 1)..(index - 1)], stack.Count, escaped);
            }
            else if (IsIdentifierStart(current))
            {
                while (index < source.Length &&
                       (IsIdentifierStart(source[index]) || IsNumber(source[index])))
                {
                    index++;
                }
                token = new Token(TokenKind.Word, source[start..index], stack.Count);
            }
            else if (IsNumber(current))
            {
                while (index < source.Length && IsNumber(source[index]))
                {
                    index++;
                }
                token = new Token(TokenKind.Number, source[start..index], stack.Count);
            }
            else
            {
                token = new Token(TokenKind.Symbol, current.ToString(), stack.Count);
                // Depth is taken before the push, so an opener carries its outer depth. A closer
                // is created before the pop, so it carries the inner depth: in f(a), f and ( have
                // depth 0, while a and ) have depth 1.
                if (current is '(' or '[' or '{')
                {
                    Guard.Require(stack.Count < 32, StringTable.TextEntry309());
                    // result.Count is the index the opener is about to take.
                    stack.Push(result.Count);
                }
                else if (current is ')' or ']' or '}')
                {
                    Guard.Require(stack.Count > 0, StringTable.TextEntry310());
                    var open = stack.Pop();
                    // Each closer kind has its own expected opener from the table, so mismatched
                    // pairs such as ( with ] are rejected.
                    var expectedOpener = current switch
                    {
                        '}' => StringTable.TextEntry312(),
                        ')' => StringTable.TextEntry313(),
                        _ => StringTable.TextEntry311()
                    };
                    Guard.Require(result[open].Value == expectedOpener, StringTable.TextEntry314());
                    // Token is a class record, so setting Pair on result[open] updates the stored
                    // opener in place; both brackets end up pointing at each other.
                    result[open].Pair = result.Count;
                    token.Pair = open;
                }
            }
            result.Add(token);
        }
        // Unclosed brackets at the end of input are rejected.
        Guard.Require(stack.Count == 0, StringTable.TextEntry310());
        return result;
    }

    /// <summary>
    /// An index out of range yields false, so callers can probe index-1 or i+3 without bounds
    /// checks. A String token never matches, even when its text equals value.
    /// </summary>
    private static bool IsPunctuation(
        List<Token> tokens,
        int index,
        string value) =>
        index >= 0 && index < tokens.Count &&
        (tokens[index].Kind is TokenKind.Word or TokenKind.Symbol) &&
        tokens[index].Value == value;

    /// <summary>
    /// True only for a span holding exactly one unescaped string token.
    /// </summary>
    private static bool IsStaticString(
        List<Token> tokens,
        TokenRange span) =>
        span.End == span.Start + 1 &&
        tokens[span.Start].Kind == TokenKind.String &&
        !tokens[span.Start].Escaped;

    /// <summary>
    /// A position counts as a statement start at index 0 or after either of two table tokens.
    /// </summary>
    private static bool StartsStatement(List<Token> tokens, int index) =>
        index == 0 ||
        IsPunctuation(tokens, index - 1, StringTable.TextEntry315()) ||
        IsPunctuation(tokens, index - 1, StringTable.TextEntry316());

    /// <summary>
    /// Range(0, Count-3) keeps i+3 in bounds: with 10 tokens, i runs from 0 to 6. Fewer than 4
    /// tokens gives an empty range and false.
    /// </summary>
    internal static bool HasDownloadPattern(string source)
    {
        var tokens = Tokenize(source);
        return Enumerable.Range(0, Math.Max(0, tokens.Count - 3))
            .Any(i => IsPunctuation(tokens, i, StringTable.TextEntry348()) &&
                      IsPunctuation(tokens, i + 1, StringTable.TextEntry349()) &&
                      IsPunctuation(tokens, i + 2, StringTable.TextEntry350()) &&
                      IsPunctuation(tokens, i + 3, StringTable.TextEntry313()));
    }

    /// <summary>
    /// The range must begin with a table token whose Pair is the range's last token. Names and
    /// values are returned as token ranges with an exclusive end.
    /// </summary>
    private static Dictionary<string, TokenRange> ParseObjectLiteral(
        List<Token> tokens,
        TokenRange range,
        int maximumEntries)
    {
        Guard.Require(IsPunctuation(tokens, range.Start, StringTable.TextEntry312()) &&
                      tokens[range.Start].Pair == range.End - 1,
            StringTable.TextEntry317());
        var entries = new Dictionary<string, TokenRange>(StringComparer.Ordinal);
        var cursor = range.Start + 1;
        while (cursor < range.End - 1)
        {
            // Each entry is a name, either a word or an unescaped string, followed by a separator
            // token.
            var nameToken = tokens[cursor++];
            Guard.Require((nameToken.Kind is TokenKind.Word or TokenKind.String) &&
                          !nameToken.Escaped &&
                          IsPunctuation(tokens, cursor++, StringTable.TextEntry144()),
                StringTable.TextEntry318());
            var valueStart = cursor;
            // An opener's Pair lies after it, so the cursor jumps past whole bracketed groups;
            // separators nested inside a value therefore do not end it.
            while (cursor < range.End - 1 && !IsPunctuation(tokens, cursor, StringTable.TextEntry319()))
            {
                cursor = tokens[cursor].Pair > cursor ? tokens[cursor].Pair + 1 : cursor + 1;
            }
            // Empty values, too many entries and duplicate names are rejected. TryAdd only runs
            // once the earlier conditions hold.
            Guard.Require(cursor > valueStart && entries.Count < maximumEntries &&
                          entries.TryAdd(nameToken.Value, new TokenRange(valueStart, cursor)),
                StringTable.TextEntry320());
            // Steps over the separator, so a trailing separator before the closing brace is
            // allowed.
            if (cursor < range.End - 1)
            {
                cursor++;
            }
        }
        return entries;
    }

    /// <summary>
    /// Resolves a variable to the string literal it is assigned. It requires exactly one
    /// assignment: at depth 0, before `before`, at a statement start, and of the form name, token,
    /// unescaped string, terminator. Every other appearance of the name must be an allowed read.
    /// </summary>
    private static string EvaluateTokenSpan(
        List<Token> tokens,
        string variable,
        int before,
        IReadOnlySet<int>? formReads = null)
    {
        var assignment = -1;
        var assignments = 0;
        var emptyTests = 0;
        for (var index = 0; index < tokens.Count; index++)
        {
            if (tokens[index].Kind != TokenKind.Word || tokens[index].Value != variable)
            {
                continue;
            }
            // An occurrence counts as an assignment when one of three table tokens comes just
            // before it.
            if (IsPunctuation(tokens, index - 1, StringTable.TextEntry321()) ||
                IsPunctuation(tokens, index - 1, StringTable.TextEntry322()) ||
                IsPunctuation(tokens, index - 1, StringTable.TextEntry323()))
            {
                assignment = index;
                assignments++;
            }
            // Since the tokenizer splits operators into single symbols, a following token that is
            // not immediately doubled marks this occurrence as the target of a write.
            var nextAssignment = IsPunctuation(tokens, index + 1, StringTable.TextEntry324()) &&
                                 !IsPunctuation(tokens, index + 2, StringTable.TextEntry324());
            // A comparison: a symbol found in a table string, followed by the assignment token.
            var equalityBefore = index + 2 < tokens.Count &&
                                 tokens[index + 1].Kind == TokenKind.Symbol &&
                                 StringTable.TextEntry325().Contains(tokens[index + 1].Value, StringComparison.Ordinal) &&
                                 IsPunctuation(tokens, index + 2, StringTable.TextEntry324());
            var valueAccess =
                IsPunctuation(tokens, index + 1, StringTable.TextEntry326()) && IsPunctuation(tokens, index + 2, StringTable.TextEntry326()) ||
                IsPunctuation(tokens, index + 1, StringTable.TextEntry327()) && IsPunctuation(tokens, index + 2, StringTable.TextEntry327()) ||
                IsPunctuation(tokens, index - 1, StringTable.TextEntry326()) && IsPunctuation(tokens, index - 2, StringTable.TextEntry326()) ||
                IsPunctuation(tokens, index - 1, StringTable.TextEntry327()) && IsPunctuation(tokens, index - 2, StringTable.TextEntry327());
            if (nextAssignment || equalityBefore || valueAccess)
            {
                emptyTests++;
            }
        }
        // Exactly one counted test is allowed, and that is normally the assignment itself.
        Guard.Require(assignments == 1 && emptyTests == 1 &&
                      assignment >= 1 && assignment < before &&
                      tokens[assignment].Depth == 0 &&
                      StartsStatement(tokens, assignment - 1) &&
                      assignment + 3 < tokens.Count &&
                      IsPunctuation(tokens, assignment + 1, StringTable.TextEntry324()) &&
                      tokens[assignment + 2].Kind == TokenKind.String &&
                      !tokens[assignment + 2].Escaped &&
                      IsPunctuation(tokens, assignment + 3, StringTable.TextEntry315()),
            StringTable.TextEntry328());
        for (var index = 0; index < tokens.Count; index++)
        {
            if (tokens[index].Kind == TokenKind.Word && tokens[index].Value == variable &&
                index != assignment)
            {
                // With formReads, reads are allowed only at the listed indices. Without it, each
                // read must sit next to a particular table symbol.
                Guard.Require(formReads is not null
                        ? formReads.Contains(index)
                        : IsPunctuation(tokens, index - 1, StringTable.TextEntry326()) ||
                          IsPunctuation(tokens, index + 1, StringTable.TextEntry326()),
                    StringTable.TextEntry329());
            }
            // Refers to the variable by its name as a quoted key between two table tokens, which
            // is refused outright.
            if (tokens[index].Kind == TokenKind.String &&
                tokens[index].Value == variable &&
                IsPunctuation(tokens, index - 1, StringTable.TextEntry311()) &&
                IsPunctuation(tokens, index + 1, StringTable.TextEntry330()))
            {
                throw new InvalidDataException(StringTable.TextEntry331());
            }
        }
        // Returns the raw literal text; it was already checked to be unescaped.
        return tokens[assignment + 2].Value;
    }

    /// <summary>
    /// The span must be a single word naming a variable. A reference statement from the table must
    /// occur exactly once before `before`. In it, one placeholder token stands for that variable
    /// and two wildcard tokens match any value of the same kind and depth.
    /// </summary>
    private static Uri ParseApiLocation(
        List<Token> tokens,
        TokenRange span,
        int before,
        Uri baseUri,
        ProviderResolverRules rules)
    {
        Guard.Require(span.End == span.Start + 1 &&
                      tokens[span.Start].Kind == TokenKind.Word,
            StringTable.TextEntry332());
        var fixedVariable = tokens[span.Start].Value;
        var locationSequence = Tokenize(StringTable.TextEntry333());
        var locationStart = -1;
        // The bound keeps the whole matched statement before the call at `before`.
        for (var start = 0; start + locationSequence.Count <= before; start++)
        {
            if (tokens[start].Depth != 0 || !StartsStatement(tokens, start))
            {
                continue;
            }
            var matches = true;
            for (var offset = 0; offset < locationSequence.Count; offset++)
            {
                var expected = locationSequence[offset];
                var actual = tokens[start + offset];
                var expectedValue = expected.Value == StringTable.TextEntry334() ? fixedVariable : expected.Value;
                if (actual.Kind != expected.Kind ||
                    actual.Escaped ||
                    actual.Depth != expected.Depth ||
                    (expectedValue != StringTable.TextEntry335() &&
                     expectedValue != StringTable.TextEntry336() &&
                     actual.Value != expectedValue))
                {
                    matches = false;
                    break;
                }
            }
            if (matches)
            {
                // A second match is rejected, so the location statement is unambiguous.
                Guard.Require(locationStart < 0, StringTable.TextEntry337());
                locationStart = start;
            }
        }
        Guard.Require(locationStart >= 0, StringTable.TextEntry338());
        Guard.Require(
            tokens.Count(static token => token.Kind == TokenKind.Word && token.Value == StringTable.TextEntry672()) == 1 &&
            !tokens.Any(static token => token.Kind == TokenKind.String && token.Value == StringTable.TextEntry672()),
            StringTable.TextEntry339());
        // Maps the wildcard positions in the reference onto absolute indices in tokens.
        var locationValue = locationStart + locationSequence.FindIndex(static token => token.Value == StringTable.TextEntry335());
        var endpointValue = locationStart + locationSequence.FindIndex(static token => token.Value == StringTable.TextEntry336());
        var declarations = 0;
        for (var index = 0; index < tokens.Count; index++)
        {
            if (tokens[index].Kind == TokenKind.String &&
                tokens[index].Value == fixedVariable &&
                IsPunctuation(tokens, index - 1, StringTable.TextEntry311()))
            {
                throw new InvalidDataException(StringTable.TextEntry340());
            }
            if (tokens[index].Kind != TokenKind.Word || tokens[index].Value != fixedVariable)
            {
                continue;
            }
            // The single allowed declaration: top level, before the location statement, a
            // declaring token just before it and a terminator just after.
            if (index < locationStart &&
                tokens[index].Depth == 0 &&
                StartsStatement(tokens, index - 1) &&
                IsPunctuation(tokens, index - 1, StringTable.TextEntry321()) &&
                IsPunctuation(tokens, index + 1, StringTable.TextEntry315()))
            {
                declarations++;
                continue;
            }
            // Other uses of the variable are allowed only two tokens before a wildcard, at the
            // span itself, or in a guarded form after the call.
            var atPlaceholder = index == locationValue - 2 || index == endpointValue - 2;
            var guardedUse = index > before &&
                             IsPunctuation(tokens, index - 2, StringTable.TextEntry341()) &&
                             IsPunctuation(tokens, index - 1, StringTable.TextEntry313()) &&
                             IsPunctuation(tokens, index + 1, StringTable.TextEntry342()) &&
                             IsPunctuation(tokens, index + 2, StringTable.TextEntry315());
            Guard.Require(atPlaceholder || index == span.Start || guardedUse, StringTable.TextEntry343());
        }
        Guard.Require(declarations == 1, StringTable.TextEntry344());
        // Each wildcard word is resolved with formReads holding only its own index, so that
        // variable may be read nowhere else.
        var endpoint = ProviderResolver.Api(
            baseUri,
            EvaluateTokenSpan(tokens, tokens[endpointValue].Value, locationStart, new HashSet<int> { endpointValue }),
            rules);
        var location = EvaluateTokenSpan(tokens, tokens[locationValue].Value, locationStart, new HashSet<int> { locationValue });
        // The location must be absolute, equal to a table prefix plus the endpoint's path and
        // query, and the endpoint's host must equal a table entry.
        Guard.Require(Uri.TryCreate(location, UriKind.Absolute, out _) &&
                      location == StringTable.TextEntry345() + endpoint.PathAndQuery &&
                      endpoint.IdnHost == StringTable.TextEntry346(),
            StringTable.TextEntry347());
        return endpoint;
    }

    /// <summary>
    /// Finds the call pattern shared with HasDownloadPattern when it is followed by an object
    /// literal. The object's options entry must be a nested object whose action is an allowed
    /// static string. Exactly one such call must exist; its object's entries then give the endpoint
    /// and the fields.
    /// </summary>
    internal static DownloadRequest ParseDownloadScript(
        string source,
        Uri baseUri,
        ProviderResolverRules rules)
    {
        var tokens = Tokenize(source);
        (int Open, Dictionary<string, TokenRange> Entries, Dictionary<string, TokenRange> Options)? found = null;
        var groups = 0;
        // i + 4 < Count guarantees the token after the pattern exists.
        for (var i = 0; i + 4 < tokens.Count; i++)
        {
            if (!IsPunctuation(tokens, i, StringTable.TextEntry348()) ||
                !IsPunctuation(tokens, i + 1, StringTable.TextEntry349()) ||
                !IsPunctuation(tokens, i + 2, StringTable.TextEntry350()) ||
                !IsPunctuation(tokens, i + 3, StringTable.TextEntry313()))
            {
                continue;
            }
            // Every pattern match counts toward the limit of 32, even one without an object
            // argument.
            Guard.Require(++groups <= 32, StringTable.TextEntry351());
            if (!IsPunctuation(tokens, i + 4, StringTable.TextEntry312())) continue;
            var groupRange = new TokenRange(i + 4, tokens[i + 4].Pair + 1);
            var groupEntries = ParseObjectLiteral(tokens, groupRange, 32);
            if (!groupEntries.TryGetValue(StringTable.TextEntry352(), out var optionsRange) ||
                !IsPunctuation(tokens, optionsRange.Start, StringTable.TextEntry312()) ||
                tokens[optionsRange.Start].Pair != optionsRange.End - 1)
            {
                continue;
            }
            var requestOptions = ParseObjectLiteral(tokens, optionsRange, 20);
            if (requestOptions.TryGetValue(StringTable.TextEntry297(), out var actionRange) &&
                IsStaticString(tokens, actionRange) &&
                rules.DownloadActions.Contains(tokens[actionRange.Start].Value))
            {
                // tokens[i+3].Pair == tokens[i+4].Pair + 1 means the closing parenthesis comes
                // right after the object's closing brace, so the object is the only argument.
                Guard.Require(
                    found is null &&
                    tokens[i].Depth == 0 &&
                    (i == 0 || IsPunctuation(tokens, i - 1, StringTable.TextEntry315()) ||
                     IsPunctuation(tokens, i - 1, StringTable.TextEntry316())) &&
                    tokens[i + 3].Pair == tokens[i + 4].Pair + 1,
                    StringTable.TextEntry353());
                found = (i, groupEntries, requestOptions);
            }
        }
        Guard.Require(found is not null, StringTable.TextEntry354());
        var (open, entries, dataEntries) = found!.Value;
        var hasUrl = entries.TryGetValue(StringTable.TextEntry355(), out var urlRange);
        var hasApi = entries.TryGetValue(StringTable.TextEntry356(), out var apiReferenceRange);
        // Exactly one of the two URL entry names must be present.
        Guard.Require(hasUrl != hasApi, StringTable.TextEntry357());
        if (hasApi) urlRange = apiReferenceRange;
        Guard.Require(IsStaticString(tokens, urlRange) &&
                      tokens[urlRange.Start].Value.Equals(StringTable.TextEntry358(), StringComparison.OrdinalIgnoreCase) &&
                      entries.TryGetValue(StringTable.TextEntry359(), out _),
            StringTable.TextEntry360());
        var fileRange = entries[StringTable.TextEntry359()];
        // A static file value is resolved directly. A variable goes through ParseApiLocation, and
        // the returned flag records which path was taken.
        var requiresApiBootstrap = !IsStaticString(tokens, fileRange);
        var endpoint = requiresApiBootstrap
            ? ParseApiLocation(tokens, fileRange, open, baseUri, rules)
            : ProviderResolver.Api(baseUri, tokens[fileRange.Start].Value, rules);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, range) in dataEntries)
        {
            // Field names are 1 to 32 characters, start with a lowercase ASCII letter and use only
            // lowercase letters, digits and '_'. Each value must be a single token.
            Guard.Require(name.Length is > 0 and <= 32 &&
                          name[0] is >= 'a' and <= 'z' &&
                          name.All(static c => c is >= 'a' and <= 'z' || IsNumber(c) || c == '_') &&
                          range.End == range.Start + 1,
                StringTable.TextEntry361());
            var token = tokens[range.Start];
            string value;
            // Numbers are kept as their digit text.
            if (IsStaticString(tokens, range) || token.Kind == TokenKind.Number)
            {
                value = token.Value;
            }
            else
            {
                Guard.Require(token.Kind == TokenKind.Word, StringTable.TextEntry362());
                // Collects every data entry that reads this same word, so the variable may appear
                // only as values of the data object.
                var formReads = dataEntries.Values
                    .Where(span => span.End == span.Start + 1 &&
                                   tokens[span.Start].Kind == TokenKind.Word &&
                                   tokens[span.Start].Value == token.Value)
                    .Select(static span => span.Start)
                    .ToHashSet();
                // One particular word maps to a fixed table value, the same one ResolveDownload
                // sends.
                value = token.Value == StringTable.TextEntry363()
                    ? StringTable.TextEntry300()
                    : EvaluateTokenSpan(tokens, token.Value, open, formReads);
            }
            Guard.Require(value.Length <= 4096 &&
                          !value.Any(char.IsControl),
                StringTable.TextEntry364());
            fields.Add(name, value);
        }

        // Searches for a word assigned a string equal to rules.GatewaySuffix. The index starts at
        // 2 so index-2 is valid; index-3 may be -1, which IsPunctuation handles.
        var hasApiBootstrapProof = false;
        for (var index = 2; index + 1 < tokens.Count; index++)
        {
            if (tokens[index].Kind != TokenKind.String ||
                tokens[index].Escaped ||
                tokens[index].Value != rules.GatewaySuffix ||
                !IsPunctuation(tokens, index - 1, StringTable.TextEntry324()) ||
                tokens[index - 2].Kind != TokenKind.Word)
            {
                continue;
            }
            if (IsPunctuation(tokens, index - 3, StringTable.TextEntry321()) ||
                IsPunctuation(tokens, index - 3, StringTable.TextEntry322()) ||
                IsPunctuation(tokens, index - 3, StringTable.TextEntry323()))
            {
                // The variable is re-checked as a single-assignment string through
                // EvaluateTokenSpan. If it fails, that failure propagates rather than just leaving
                // the proof false.
                hasApiBootstrapProof |= EvaluateTokenSpan(
                    tokens, tokens[index - 2].Value, open, null) == rules.GatewaySuffix;
            }
        }
        // Besides the gateway proof, some unescaped word or string must contain a table substring.
        Guard.Require(hasApiBootstrapProof &&
                      tokens.Any(static token => !token.Escaped &&
                                                 token.Kind is TokenKind.Word or TokenKind.String &&
                                                 token.Value.Contains(StringTable.TextEntry673(), StringComparison.Ordinal)),
            StringTable.TextEntry365());
        return new DownloadRequest(endpoint, fields, requiresApiBootstrap);
    }

    /// <summary>
    /// Pair stays -1 for non-bracket tokens. For brackets it is the matching bracket's index, set
    /// during tokenizing.
    /// </summary>
    private sealed record Token(TokenKind Kind, string Value, int Depth, bool Escaped = false)
    {
        public int Pair { get; set; } = -1;
    }

    /// <summary>
    /// Start is inclusive and End exclusive, so a single token spans Start to Start+1.
    /// </summary>
    private readonly record struct TokenRange(int Start, int End);

    /// <summary>
    /// RequiresApiBootstrap is true only when ParseDownloadScript resolved the file entry through
    /// ParseApiLocation; ResolveDownload leaves it false.
    /// </summary>
    internal sealed record DownloadRequest(Uri Endpoint, Dictionary<string, string> Fields, bool RequiresApiBootstrap = false);

    private enum TokenKind
    {
        Word,
        Number,
        String,
        Symbol
    }
}
