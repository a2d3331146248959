/*
 * Holds every value the agreement prompt needs as compile-time constants: a number to compare, a
 * title, a subtitle and the full wording. Nothing here runs code; callers only read the four
 * fields. They are independent literals, so a wording change means editing Text, the version label
 * in Subtitle and Version by hand, together. Because they are const, any assembly that references
 * them copies the values in when it is compiled. It does not read them at run time. Text is a
 * verbatim literal: doubled quote characters become single quotes, and its line breaks and leading
 * spaces are part of the value.
 */
namespace OBVERA.Core.Policy;

/// <summary>
/// The OBVERA2 Beta agreement shown to a user the first time they run the program, and again
/// whenever <see cref="Version"/> is raised. Single source of truth for the wording.
///
/// Bump <see cref="Version"/> any time the wording changes in a way that alters what a user is
/// agreeing to; every install that recorded an older number is asked to accept the new text
/// before continuing. Version 1 was the original tester notice; version 2 is this agreement.
/// </summary>
public static class UserAgreement
{
    /// <summary>
    /// Version is the only value meant for comparison; Title, Subtitle and Text are for display.
    /// Being const, the number is baked into each referencing assembly at build time. An assembly
    /// built against 2 keeps seeing 2 until it is rebuilt, even after this project is rebuilt with
    /// a higher value. For example, raising it to 3 lets an install that recorded 2 be asked again.
    /// Editing Text while leaving it at 2 means installs that already accepted are not shown the
    /// changed wording.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// Title has no formatting placeholders, so it is shown exactly as written. The product name in
    /// it is also repeated throughout Text, so a rename has to be made in both places. Otherwise
    /// the dialog heading and the body would disagree.
    /// </summary>
    public const string Title = "OBVERA2 Beta Agreement";
    /// <summary>
    /// The version label inside Subtitle is plain text and is not built from Version. Raising
    /// Version to 3 leaves this string still reading 2 unless it is edited as well, and its date
    /// has to be kept in step in the same way. The sections of Text refer to each other by number,
    /// for example four and five, or two and three. Inserting, removing or reordering a section
    /// therefore means updating those references too. The line breaks in Text follow the newline
    /// sequence this source file is saved with.
    /// </summary>
    public const string Subtitle = "Version 2 - 29 November 2026";

    // Plain text, no rich-text markup. The dialog shows it in a ScrollViewer, so the only
    // constraint is that every block fits within that width without horizontal scrolling.
    public const string Text = @"Please read this before using CalbeTor Song Manager 2 (""OBVERA2""). You have to accept
it to use the software. If you do not accept it, close this window and OBVERA2 will exit.

1. THIS IS BETA SOFTWARE

OBVERA2 is an unfinished pre-release build made available for testing. It is not a finished
product. It has defects, it can behave unpredictably, and features can change or vanish
between builds. Do not use it for anything you cannot afford to lose.

2. WHAT OBVERA2 DOES TO YOUR FILES

OBVERA2 works on custom DLC (""CDLC"") - .psarc files that were built or modified outside the
game with community tooling. It does not load or manage official Rocksmith 2014 content,
and official content is filtered out before it ever reaches the song list.

OBVERA2 is not a read-only tool. In normal use it can:

  - rewrite already-modified custom .psarc files in place when repairing, tagging,
    renaming or rebuilding them, including unpacking and repacking the archive and
    regenerating its contents;
  - move, copy, rename, enable, disable and delete CDLC files in your Rocksmith 2014
    folders, your DLC folder and any other folder you point it at;
  - read and modify Rocksmith 2014 profile and save data, including your song lists;
  - create, overwrite and delete its own caches, backups and working folders.

Any of these can fail. A failure can leave a file corrupted, truncated, silently wrong or
gone entirely. Bugs in pre-release builds have produced broken CDLC before and will again. Assume
it can happen to you.

Because OBVERA2 rewrites CDLC that has already been modified once, it inherits whatever was
wrong with the file it was given. A CDLC that was broken, mistagged or built with an old
toolkit before OBVERA2 touched it can still be broken afterwards.

3. BACKUPS ARE YOUR RESPONSIBILITY

Before using OBVERA2, make your own working backup of:

  - your CDLC library,
  - your Rocksmith 2014 installation folder,
  - your Rocksmith 2014 profile and save files.

Any backup OBVERA2 makes for you is a convenience, not a guarantee. Backups can be
incomplete, can be overwritten by a later run, and can themselves be affected by a bug.
Do not run OBVERA2 against the only copy of anything you care about. Verify that your
backup actually restores before you rely on it.

4. NO WARRANTY

THE SOFTWARE IS PROVIDED ""AS IS"" AND ""AS AVAILABLE"", WITHOUT WARRANTY OF ANY KIND,
EXPRESS OR IMPLIED. TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, THE DEVELOPERS
AND CONTRIBUTORS DISCLAIM ALL WARRANTIES, INCLUDING ANY IMPLIED WARRANTIES OF
MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, ACCURACY AND
NON-INFRINGEMENT. NO ONE WARRANTS THAT THE SOFTWARE WILL BE UNINTERRUPTED, SECURE,
ERROR-FREE, OR THAT IT WILL NOT DAMAGE, CORRUPT OR DELETE YOUR DATA.

5. LIMITATION OF LIABILITY

TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, THE DEVELOPERS AND CONTRIBUTORS
SHALL NOT BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, PUNITIVE OR
EXEMPLARY DAMAGES, OR FOR ANY LOSS OR CORRUPTION OF DATA, LOSS OF CDLC OR MUSIC FILES,
LOSS OF GAME PROGRESS, SAVES OR PROFILES, LOSS OF TIME, LOST PROFITS, BUSINESS
INTERRUPTION, OR DAMAGE TO YOUR GAME INSTALLATION, OPERATING SYSTEM OR HARDWARE,
ARISING OUT OF OR RELATING TO YOUR USE OF, OR INABILITY TO USE, THE SOFTWARE -
EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGES, AND REGARDLESS OF THE LEGAL THEORY
RELIED ON.

THE TOTAL AGGREGATE LIABILITY OF THE DEVELOPERS AND CONTRIBUTORS FOR ALL CLAIMS
RELATING TO THE SOFTWARE SHALL NOT EXCEED THE AMOUNT YOU PAID FOR IT, WHICH IS ZERO.

Some jurisdictions do not allow the exclusion of certain warranties or the limitation of
certain damages, so parts of sections 4 and 5 may not apply to you. Nothing in this
agreement limits liability that cannot lawfully be limited, including liability for
death or personal injury caused by negligence, or for fraud.

6. ACCOUNT REQUIRED, AND UPDATES ARE MANDATORY

For the duration of the beta:

  - A CalbeTor account is required. You must sign in to use OBVERA2. Access to the
    beta can be suspended or withdrawn at any time.
  - Automatic updates are mandatory and cannot be turned off. OBVERA2 downloads updates in
    the background and installs them automatically. Older builds may stop working
    without notice, and you may be moved to a new build at any time.

By accepting, you consent to OBVERA2 updating itself without asking again.

7. DATA

  - Crash and error reports are sent automatically to help fix defects. A report
    contains technical diagnostics: the app version, your operating system and runtime
    versions, basic device information, the error and its stack trace, and recent log
    messages. Log messages and error text routinely contain file and folder paths from
    your library, and on Windows those paths normally contain your account name.
  - Reports do not include your CDLC files, song audio or album art, and OBVERA2 does not
    attach your machine name, IP address or account name to them.
  - You sign in through CalbeTor in your web browser. OBVERA2 never receives or stores
    your password - only an access token, which is kept on this computer.
  - Your library metadata stays on your machine, except where you explicitly use a
    feature that sends it to CalbeTor Ignition, such as collection comparison.

8. FEEDBACK

Bug reports, suggestions and other feedback you send may be used to improve OBVERA2
without restriction, obligation, credit or payment. Do not send anything you consider
confidential.

9. YOUR CONTENT AND THE LAW

You are responsible for the files you manage with OBVERA2 and for having the right to use
them. OBVERA2 grants you no rights to any game, song, recording or other content.

Rocksmith is a trademark of Ubisoft Entertainment. OBVERA2 is an independent community
project and is not affiliated with, endorsed, sponsored or supported by Ubisoft, Valve,
Sony or any rights holder in the underlying music.

10. THE BETA CAN END

The beta, the update feed and any related services may be changed, suspended or shut
down at any time without notice, and this build may stop functioning as a result.

11. CHANGES TO THIS AGREEMENT

These terms may be revised. When they are, you will be asked to accept the new version
before continuing to use OBVERA2.

12. OTHER TERMS THAT APPLY

Using OBVERA2 requires a CalbeTor account, so the CalbeTor terms of service and
privacy policy apply to you as well. They are published at https://songcommunity.example/ and
you should read them. By accepting this agreement you confirm you accept those too.

This agreement covers the OBVERA2 software itself. The CalbeTor terms cover your
account, the site, and anything you upload or download there. Where the two conflict
about the software, this agreement controls.

Any dispute about OBVERA2 is governed by the same law and courts as the CalbeTor terms
of service.

13. ACCEPTANCE

By accepting, you confirm that you have read and understood this agreement and the
CalbeTor terms of service, that you accept the risk of data loss described in
sections 2 and 3, and that you have your own backups of everything OBVERA2 will touch.";
}
