/*
 * Learns the folder corrections a user makes to messages and turns them into move suggestions for
 * later messages. LearnCorrectionAsync stores each correction under hashed account, message,
 * sender and company keys. It rewrites the whole list through the codec into a temporary file that
 * then replaces the store. SuggestAsync reads the same in-memory list under the same semaphore. It
 * first restores an exact per-message correction, then falls back to similar subjects from the
 * same sender or company with a matching intent. The list is read from disk once and then served
 * from memory.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using EmailJanitor.Abstractions;
namespace EmailJanitor.Desktop.Services;
public sealed class OrganizationLearningEngine
{
 /// <summary>
 /// An Example with Generalize false can still be restored for its exact message, but SuggestAsync
 /// never uses it for similar mail. A Suggestion with a null destination and zero confidence
 /// reports a conflict instead of a move.
 /// </summary>
 public sealed record Example(string AccountKey,string MessageKey,string SenderKey,string CompanyKey,string Pattern,string Intent,OrganizationSenderMemory Destination,DateTimeOffset UpdatedAt,bool Generalize=true); public sealed record Suggestion(OrganizationSenderMemory? Destination,double Confidence,string Explanation);
 /// <summary>
 /// A null decode result becomes InvalidDataException, so an unreadable store makes loading fail
 /// rather than silently starting empty.
 /// </summary>
 public interface ICodec {byte[] Encode(List<Example> examples);List<Example> Decode(byte[] bytes);} private sealed class DeviceCodec:ICodec{public byte[] Encode(List<Example> examples)=>LocalScanCheckpoint.Encode(examples);public List<Example> Decode(byte[] bytes)=>LocalScanCheckpoint.Decode<List<Example>>(bytes)??throw new InvalidDataException("Learning data could not be read.");}
 /// <summary>
 /// _examples stays null until the first load. _gate lets only one caller load or rewrite the store
 /// at a time.
 /// </summary>
 private readonly string _path; private readonly ICodec _codec; private List<Example>? _examples; private readonly SemaphoreSlim _gate=new(1,1);
 public OrganizationLearningEngine(string? path=null,ICodec? codec=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelvaRio","E-Mail Janitor","organization-learning-v1.dat");_codec=codec??new DeviceCodec();}
 /// <summary>
 /// Callers must hold _gate. A missing file yields an empty list, and once cached, later changes to
 /// the file on disk are not reread.
 /// </summary>
 private async Task<List<Example>> LoadAsync(System.Threading.CancellationToken token){if(_examples is not null)return _examples;return _examples=File.Exists(_path)?_codec.Decode(await File.ReadAllBytesAsync(_path,token)):new();}
 private static string Account(string account)=>LocalScanCheckpoint.Hash(account.Trim().ToUpperInvariant());
 private static string Sender(string account,string sender)=>OrganizationSenderMemory.CreateSenderFingerprint(account,sender);
 private static readonly string[] SharedProviderDomains=new[]{"gmail.com","googlemail.com","yahoo.com","yahoo.ca","ymail.com","rocketmail.com","outlook.com","hotmail.com","live.com","msn.com","icloud.com","me.com","mac.com","aol.com","proton.me","protonmail.com","gmx.com","gmx.net","mail.com","fastmail.com","yandex.com","sendgrid.net","mailgun.org","amazonses.com","onmicrosoft.com"};
 /// <summary>
 /// The domain is the text after the last '@'. With no company label, a shared provider domain or a
 /// subdomain such as "mail.gmail.com" returns an empty key, so unrelated senders on that provider
 /// are never grouped as one company.
 /// </summary>
 private static string Company(OrganizationCandidate message){var domain=OrganizationIdentity.NormalizeAddress(message.SenderAddress).Split('@').Last(); if(string.IsNullOrWhiteSpace(message.CompanyLabel)&&SharedProviderDomains.Any(shared=>domain.Equals(shared,StringComparison.OrdinalIgnoreCase)||domain.EndsWith("."+shared,StringComparison.OrdinalIgnoreCase)))return string.Empty; return LocalScanCheckpoint.Hash((string.IsNullOrWhiteSpace(message.CompanyLabel)?domain:message.CompanyLabel).Trim().ToUpperInvariant());}
 /// <summary>
 /// The same sender, subject and timestamp always produce the same key, so correcting one message
 /// again replaces its earlier example.
 /// </summary>
 private static string Message(OrganizationCandidate message)=>LocalScanCheckpoint.Hash($"{message.SenderAddress}|{message.Subject}|{message.ReceivedAt:O}");
 /// <summary>
 /// A stored intent wins unless it is blank or "unknown". Otherwise the subject patterns are tried
 /// in order, so "Invoice receipt" becomes "receipt" before "bill" is checked.
 /// </summary>
 internal static string Intent(OrganizationCandidate message)=>!string.IsNullOrWhiteSpace(message.ClassificationIntent)&&message.ClassificationIntent!="unknown"?message.ClassificationIntent:message.Subject.ToLowerInvariant() switch {var s when Regex.IsMatch(s,@"\b(receipt|payment received|payment confirmation|thank you for your payment)\b")=>"receipt",var s when Regex.IsMatch(s,@"\b(bill|invoice|amount due|payment due)\b")=>"bill",var s when Regex.IsMatch(s,@"\b(verification|security|sign.in|2fa|one.time)\b")=>"security",var s when Regex.IsMatch(s,@"\b(sale|offer|discount|promotion)\b")=>"promotion",_=>"unknown"};
 /// <summary>
 /// Only the newest 5000 examples per account are kept. The cache is updated only after the move
 /// succeeds. Cancellation or a failure leaves both file and cache unchanged, and the finally block
 /// removes any leftover temporary file.
 /// </summary>
 public async Task LearnCorrectionAsync(string accountId,OrganizationCandidate message,OrganizationSenderMemory destination,System.Threading.CancellationToken token,bool generalize=true){if(!destination.IsValid||message.IsSpamCleanup||string.IsNullOrWhiteSpace(message.SenderAddress))return;var pattern=OrganizationMessagePattern.NormalizeSubject(message.Subject);if(string.IsNullOrWhiteSpace(pattern))return;await _gate.WaitAsync(token);try{var examples=await LoadAsync(token);var account=Account(accountId);var key=Message(message);var updated=examples.Where(e=>e.AccountKey!=account||e.MessageKey!=key).ToList();updated.Add(new(account,key,Sender(accountId,message.SenderAddress),Company(message),pattern,Intent(message),destination,DateTimeOffset.UtcNow,generalize));updated=updated.GroupBy(e=>e.AccountKey).SelectMany(g=>g.OrderByDescending(e=>e.UpdatedAt).Take(5000)).ToList();var bytes=_codec.Encode(updated);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);var temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{await File.WriteAllBytesAsync(temporary,bytes,token);token.ThrowIfCancellationRequested();File.Move(temporary,_path,true);_examples=updated;}finally{if(File.Exists(temporary))File.Delete(temporary);}}finally{_gate.Release();}}
 /// <summary>
 /// Word-set overlap over union. For example, "your monthly statement ready" against "your monthly
 /// statement available" shares 3 of 5 words, giving 0.6.
 /// </summary>
 private static double Similarity(string a,string b){if(a==b)return 1; var A=a.Split(' ',StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);var B=b.Split(' ',StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);return A.Count<3||B.Count<3?0:(double)A.Intersect(B).Count()/A.Union(B).Count();} // short generic subjects are never treated as a trend.
 public async Task<IReadOnlyDictionary<Guid,Suggestion>> SuggestAsync(string accountId,IReadOnlyList<OrganizationCandidate> messages,System.Threading.CancellationToken token){
  // Only the account's examples are copied under the lock, and matching then runs without holding
  // it.
  await _gate.WaitAsync(token); List<Example> examples; try{examples=(await LoadAsync(token)).Where(e=>e.AccountKey==Account(accountId)).ToList();}finally{_gate.Release();}
  // Each sender or company keeps its 128 newest examples. An empty company key is never indexed.
  var exactMessages=examples.GroupBy(e=>e.MessageKey).ToDictionary(g=>g.Key,g=>g.OrderByDescending(e=>e.UpdatedAt).First()); var senders=examples.GroupBy(e=>e.SenderKey).ToDictionary(g=>g.Key,g=>g.OrderByDescending(e=>e.UpdatedAt).Take(128).ToArray()); var companies=examples.Where(e=>!string.IsNullOrWhiteSpace(e.CompanyKey)).GroupBy(e=>e.CompanyKey).ToDictionary(g=>g.Key,g=>g.OrderByDescending(e=>e.UpdatedAt).Take(128).ToArray()); var results=new Dictionary<Guid,Suggestion>();
  // Messages with an applied content rule, failed DMARC, failed body inspection or spam cleanup
  // get no entry at all.
  foreach(var message in messages){token.ThrowIfCancellationRequested();if(message.WasContentRuleApplied||message.DmarcFailed||message.BodyInspectionFailed||message.IsSpamCleanup)continue;var sender=Sender(accountId,message.SenderAddress);var company=Company(message);var intent=Intent(message);var pattern=OrganizationMessagePattern.NormalizeSubject(message.Subject);
   if(exactMessages.TryGetValue(Message(message),out var saved)&&saved.Destination.IsValid&&!(saved.Destination.DestinationKind==OrganizationSenderMemoryDestinationKind.Trash&&(message.WasContactProtected||intent is "bill" or "receipt" or "renewal" or "security"))){results[message.CandidateId]=new(saved.Destination,1,"Restored your saved correction for this message. Review before moving.");continue;}
   // Distinct drops an example that arrives through both the sender and the company lookups. A
   // company-only match also needs a known intent.
   var candidates=(senders.GetValueOrDefault(sender)??Array.Empty<Example>()).Concat(!string.IsNullOrEmpty(company)?companies.GetValueOrDefault(company)??Array.Empty<Example>():Array.Empty<Example>()).Where(e=>e.Generalize).Distinct().Where(e=>e.Intent==intent&&e.Destination.IsValid).Select(e=>new{Example=e,Similarity=Similarity(e.Pattern,pattern),ExactSender=e.SenderKey==sender}).Where(x=>x.Similarity>=.75 && (x.ExactSender || intent!="unknown")).OrderByDescending(x=>x.Similarity).ThenByDescending(x=>x.ExactSender).ToArray();
  // Matches within 0.08 of the best that disagree on destination produce a conflict entry.
  // Otherwise an exact sender at similarity 1 scores 0.98, or the similarity itself with two
  // distinct messages. Company matches need three messages and score similarity times 0.95: 0.9
  // gives 0.855 and passes, while 0.85 gives 0.8075 and is dropped.
  if(candidates.Length==0)continue; var best=candidates[0]; var close=candidates.Where(x=>x.Similarity>=best.Similarity-.08).ToArray(); if(close.Select(x=>x.Example.Destination.DestinationIdentity).Distinct(StringComparer.OrdinalIgnoreCase).Count()>1){results[message.CandidateId]=new(null,0,OrganizationLowConfidencePolicy.LearnedCorrectionsConflictReason);continue;}
   // Generic memory still requires independent agreement.
   var independent=close.Select(x=>x.Example.MessageKey).Distinct().Count(); var confidence=best.ExactSender ? (best.Similarity==1?.98:independent>=2?best.Similarity:0): (independent>=3 ? best.Similarity*.95 : 0); if(confidence<.85)continue;
   if(best.Example.Destination.DestinationKind==OrganizationSenderMemoryDestinationKind.Trash&&(message.WasContactProtected||intent is "bill" or "receipt" or "renewal" or "security"))continue; // protected and transactional mail stays out of destructive learned Trash.
   // The count names the distinct corrected messages among the close matches.
   results[message.CandidateId]=new(best.Example.Destination,confidence,$"Learned from {independent} similar corrected message(s) ({confidence:P0} confidence). Review before moving.");}
  // Messages with no confident suggestion are simply absent from the result.
  return results;}
}
