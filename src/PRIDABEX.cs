/*
 * Formats a USB drive from the command line and can then make it bootable by copying either files
 * embedded in the running assembly or a local field folder onto it. Main wraps Execute, which
 * parses switches into static fields and resolves and validates the target drive letter against
 * IOControl.GetPossibleDrives. Unless -Y is given, Execute asks for confirmation; it then picks a
 * cluster size. MakeKey drives the low-level sequence through IOControl: dismount, clear and
 * repartition the disk, format, then write physical and logical boot data. CopyDOS or CopyField
 * runs only after MakeKey succeeds, and the outcome is returned as a ReturnCodes value that
 * becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace PRIDABEX
{
    class PRIDABEX
    {
        /// <summary>
        /// These switches are set only while Execute walks its arguments, and MakeKey and
        /// checkClusterSize read them later, so parsing must finish before formatting starts.
        /// </summary>
        private static bool makeBootable = false;
        private static bool makeVisionKey = false;
        private static bool verbose = false;
        private static bool suppressPrompt = false;
        private static bool debugMode = false;
        private static bool validDrive = false;
        private static bool formatAccepted = false;
        private static bool customClusterSize = false;
        /// <summary>
        /// The default of 4096 stands unless -A gives a valid size or checkClusterSize replaces it
        /// based on the drive size.
        /// </summary>
        private static uint clusterSize = 4096;
        private static string volumeLabel = ""; //11 char max
        /// <summary>
        /// None means no DOS switch was given; MakeKey turns None into DosType.FreeDOS before
        /// writing logical boot data, so every key gets FreeDOS boot data by default.
        /// </summary>
        private static IOControl.DosType dosType = IOControl.DosType.None;
        /// <summary>
        /// Byte counts for 1 MiB and 1 GiB, used by checkClusterSize to convert and print the
        /// reported drive size.
        /// </summary>
        private const int MB = 1048576;
        private const int GB = 1073741824;

        static int Main(string[] args)
        {
            try
            {
                return PRIDABEX.Execute(args);
            }
            catch (Exception e)
            {
                // Only a load failure of System.Core 3.5 gets the framework message and waits for
                // a key; every other exception ends the run with UNKNOWN_ERROR and no message.
                if (e.Message.Contains("Could not load file or assembly 'System.Core, Version=3.5.0.0"))
                {
                    Console.WriteLine("Warning: This program requires Microsoft .NET Framework version 3.5 or greater, in order to run.");
                    Console.WriteLine("Please install the Microsoft .NET Framework 3.5 or greater then try again.");
                    Console.ReadKey();
                }
                return (int)ReturnCodes.UNKNOWN_ERROR;
            }
        }
        
        static int Execute(string[] args)
        {
            System.Reflection.Assembly thisProg = System.Reflection.Assembly.GetExecutingAssembly();
            string progVersion = thisProg.GetName().Version.ToString();
            string copyrightString = "Copyright (c) 2013 Zeta Corp.";

            Console.WriteLine("\nZeta USB Key Format Utility, Version {0}", progVersion);
            Console.WriteLine(copyrightString);

            // With no arguments nothing is formatted: the run lists drives, optionally shows help,
            // and falls through to UNKNOWN_ERROR at the end of Execute.
            if (args.Length < 1)
            {
                printAttachedDevices();

                Console.WriteLine("\nPress <Enter> to view the command-line syntax for this tool, or any other key to exit without help.");

                ConsoleKeyInfo cki = Console.ReadKey(true);
                if (cki.Key == ConsoleKey.Enter)
                {
                    showHelp();
                }
            }
            else
            {
                string driveToFormat = string.Empty;
                
                // Switches are matched by case-insensitive substring, so the order of tests
                // matters: -VI must be tested before -V, and -VB is told apart from a label only
                // inside the -V branch.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].ToUpper().Contains("-FDB") || args[i].ToUpper().Contains("-B"))
                    {
                        // -FDB and -MSB exclude each other in either order, while repeating the
                        // same switch is allowed.
                        if (dosType != IOControl.DosType.MSDos)
                        {
                            dosType = IOControl.DosType.FreeDOS;
                            makeBootable = true;
                            continue;
                        }
                        else
                        {
                            Console.WriteLine("\nError: -FDB specified with -MSB switch. Both cannot be specified at the same time.");
                            return (int)ReturnCodes.BAD_COMMANDLINE_ARG;
                        }
                    }
                    else if (args[i].ToUpper().Contains("-MSB"))
                    {
                        if (dosType != IOControl.DosType.FreeDOS)
                        {
                            // -MSB leaves makeBootable false, so it changes only the boot data
                            // MakeKey writes, and no files are copied afterwards.
                            dosType = IOControl.DosType.MSDos;
                            continue;
                        }
                        else
                        {
                            Console.WriteLine("\nError: -MSB specified with -FDB switch. Both cannot be specified at the same time.");
                            return (int)ReturnCodes.BAD_COMMANDLINE_ARG;
                        }
                    }
                    else if (args[i].ToUpper().Contains("-VI"))
                    {
                        // -VI forces the bootable path, but Execute later copies the field folder
                        // instead of the embedded DOS files.
                        makeBootable = true;
                        makeVisionKey = true;
                        continue;
                    }
                    else if (args[i].ToUpper().Contains("-V"))
                    {
                        if (args[i].ToUpper().Equals("-VB"))
                        {
                            verbose = true;
                        }
                        else
                        {
                            try
                            {
                                // A bare -V, two characters long, gets the default label.
                                if (args[i].Length < 3)
                                {
                                    volumeLabel = "ZETA_TOOLS";
                                }
                                else
                                {
                                        // Both -V:LABEL and -VLABEL are accepted; for example
                                        // -V:My.Key yields My.Key, which parseLabel turns into
                                        // MyKey.
                                        if (args[i].ToUpper().StartsWith("-V:"))
                                        {
                                            volumeLabel = args[i].Substring(3);
                                        }
                                        else
                                        {
                                            volumeLabel = args[i].Substring(2);
                                        }

                                        volumeLabel = parseLabel(volumeLabel);
                                }
                            }
                            catch(Exception)
                            {
                                Console.WriteLine("Volume label {0} could not be used.", volumeLabel);
                            }
                            finally
                            {
                                // Runs whether or not parsing threw: a label of 12 or more
                                // characters is cut to 11, e.g. ABCDEFGHIJKLM becomes ABCDEFGHIJK,
                                // and a label emptied by parseLabel falls back to the default.
                                if(volumeLabel.Length > 11)
                                { 
                                    volumeLabel = volumeLabel.Substring(0, 11);    
                                }
                                else if (volumeLabel.Length == 0)
                                {
                                    volumeLabel = "ZETA_TOOLS";
                                }
                            }
                        }
                        continue;
                    }
                    else if (args[i].ToUpper().Contains("-Y"))
                    {
                        suppressPrompt = true;
                        continue;
                    }
                    else if (args[i].ToUpper().Contains("-D"))
                    {
                        debugMode = true;
                        continue;
                    }
                    else if (args[i].ToUpper().Contains("?") ||
                             args[i].ToUpper().Contains("-H") ||
                             args[i].ToUpper().Contains("/H"))
                    {
                        showHelp();
                        continue;
                        
                    }
                    else if (args[i].ToUpper().Contains("-A"))
                    {
                        // -A:16K and -A:32K are shorthands; otherwise the number follows -A: or -A
                        // directly, so -A:2048 and -A2048 both give 2048. A non-numeric value
                        // makes uint.Parse throw, which ends the run through Main as
                        // UNKNOWN_ERROR.
                        if (args[i].ToUpper().Contains("16K"))
                        {
                            clusterSize = 16384;
                        }
                        else if (args[i].ToUpper().Contains("32K"))
                        {
                            clusterSize = 32768;
                        }
                        else if (args[i].Contains(":"))
                        {
                            clusterSize = uint.Parse(args[i].Substring(3));
                        }
                        else
                        {
                            clusterSize = uint.Parse(args[i].Substring(2));
                        }

                        // An invalid value such as 3000 is still stored, but customClusterSize
                        // stays false, so checkClusterSize later overwrites it based on the drive
                        // size.
                        if (clusterSize == 512 || clusterSize == 1024 || clusterSize == 2048 || clusterSize == 4096 || clusterSize == 8192 || clusterSize == 16384 || clusterSize == 32768)
                        {
                            customClusterSize = true;
                        }
                        else
                        {
                            Console.WriteLine("Invalid cluster size specified: {0}, using default.", clusterSize);
                        }

                        continue;
                    }
                    else if (!(args[i].Contains("-")))
                    {
                        // Only one- or two-character arguments without a dash, such as E or E:,
                        // are treated as a drive; anything else falls through to showHelp below.
                        if (args[i].Length <= 2 && args[i].Length >= 0)
                        {
                            Dictionary<string, string> validDrives = IOControl.GetPossibleDrives();

                            // Stops with NO_DRIVE_AVAILABLE when no candidate USB drive exists,
                            // instead of prompting for a letter that could never validate.
                            if (validDrives.Count < 1)
                            {
                                Console.WriteLine("\nNo valid USB devices detected. Please insert USB key and try again. \nPress \"Enter\" to exit.");
                                Console.ReadKey();
                                return (int)ReturnCodes.NO_DRIVE_AVAILABLE;                        
                            }

                            if (validateDriveLetter(args[i]))
                            {
                                driveToFormat = args[i].ToUpper();
                            }
                            else
                            {
                                string driveInput = args[i];
                                // Keeps asking until a listed drive is entered; typing exit, in
                                // any case, ends the run with BAD_DRIVE_LETTER.
                                while (!validateDriveLetter(driveInput))
                                {
                                    Console.WriteLine("\nInvalid drive letter specified: \"{0}\". Please enter a valid drive letter, or type \"exit\" to exit program.", driveInput);
                                    printAttachedDevices();
                                    Console.Write("\nDrive letter: ");
                                    driveInput = Console.ReadLine();

                                    if (driveInput.ToLower() == "exit")
                                    {
                                        return (int)ReturnCodes.BAD_DRIVE_LETTER;
                                    }
                                }
                                driveToFormat = driveInput;
                            }
                            continue;
                        }
                    }
                    // Reached by any argument that no branch consumed; help is printed and parsing
                    // goes on with the next argument.
                    showHelp();
                }

                // If no drive argument was given, the user is asked once; typing exit here simply
                // fails the check below.
                if (driveToFormat == string.Empty)
                {
                    Console.WriteLine("\nNo drive letter specified: \"{0}\". Please enter a drive letter from the list below or type \"exit\" to quit:", driveToFormat);
                    printAttachedDevices();
                    Console.Write("\nDrive letter: ");
                    driveToFormat = Console.ReadLine();
                }
                
                // The ref overload normalizes the value in place, so from here driveToFormat has
                // the form X: (e.g. e becomes e:), and MakeKey and the copy methods build their
                // paths from it.
                if (!validateDriveLetter(ref driveToFormat))
                {
                    Console.WriteLine("\nInvalid drive letter specified: \"{0}\".", driveToFormat);
                    PRIDABEX.showHelp();
                    return (int)ReturnCodes.BAD_DRIVE_LETTER;
                }

                if (!suppressPrompt)
                {
                    ConsoleKeyInfo cki;
                    // Loops until Y or N is pressed; any other key repeats the warning.
                    do
                    {
                        Console.WriteLine("\nWARNING! ALL DATA ON THE DRIVE {0} WILL BE LOST!", driveToFormat);
                        Console.Write("Are you really sure that you want to proceed with format (Y/N)? ");
                        cki = Console.ReadKey();
                        if (cki.Key == ConsoleKey.Y)
                        {
                            formatAccepted = true;
                        }
                        else if (cki.Key == ConsoleKey.N)
                        {
                            formatAccepted = false;
                        }
                    } while (!(cki.Key == ConsoleKey.Y) && !(cki.Key == ConsoleKey.N));
                }

                // A declined format falls out of these blocks to UNKNOWN_ERROR at the end of
                // Execute.
                if (suppressPrompt || formatAccepted)
                {
                    // Because of short-circuiting, checkClusterSize is not called when a valid -A
                    // size was given, so its 1 GiB to 32 GiB size limits are not applied either.
                    if (customClusterSize || checkClusterSize(driveToFormat))
                    {
                        if (MakeKey(driveToFormat))
                        {
                            Console.WriteLine("\n\nFormat completed successfully.");

                            if (makeBootable || makeVisionKey)
                            {
                                // -VI wins over -B and -FDB: a key given both gets the field
                                // folder, not the DOS files.
                                if (!makeVisionKey)
                                {
                                    if (!CopyDOS(driveToFormat))
                                    {
                                        //failed to copy DOS files
                                        return (int)ReturnCodes.FILE_COPY_FAILED;
                                    }
                                }
                                else
                                {
                                    if (!CopyField(driveToFormat))
                                    {
                                        //failed to copy field files
                                        return (int)ReturnCodes.FILE_COPY_FAILED;
                                    }
                                }
                            }

                            Console.WriteLine("\nUSB Key created successfully.");
                            return  (int)ReturnCodes.PASSED;
                        }
                        else
                        {
                            //failed during format
                            return (int)ReturnCodes.FORMAT_FAILED;
                        }
                    }
                }
            }
            return (int)ReturnCodes.UNKNOWN_ERROR;
        }

        

        /// <summary>
        /// Prints usage and then blocks on Console.Read, so every caller, including the argument
        /// loop, pauses until input arrives.
        /// </summary>
        static void showHelp()
        {
            Console.WriteLine("\nUsage: pridabex.exe targetdevice [A:size] [-MSB] [-FDB]/[-B] [-VI] [-VB] [-V:label] [-Y] [-(?|H)]");
            Console.WriteLine("\nwhere");
            Console.WriteLine("\ntargetdevice \tSpecifies the drive letter of a USB Key to format.");
            Console.WriteLine("-A:size \tOverrides the default allocation unit size. \n\t\tValid values are 512, 1024, 2048, 4096, 8192, 16384 (or 16K), \n\t\tand 32768 (or 32k)");
            Console.WriteLine("-B \t\tCreates a FreeDOS bootable USB key with all necessary FreeDOS\n\t\t files.");
            Console.WriteLine("-FDB \t\tCreates a FreeDOS bootable USB key with all necessary FreeDOS\n\t\t files.");
            Console.WriteLine("-MSB \t\tCreates an MSDOS formatted USB key. Note: MSDOS files will need\n\t\t to be manually copied onto USB key.");
            Console.WriteLine("-VI \t\tCopies the \"field\" folder onto the USB key. \n\t\tIf -VI is specified, -B will be applied.");
            Console.WriteLine("-VB \t\tEnables verbose output.");
            Console.WriteLine("-V \t\tSpecify name for USB key to appear as (maximum 11 characters.)");
            Console.WriteLine("-Y \t\tSuppresses prompting for confirmation. Due to the destructive \n\t\tnature of the utility, this option should only be used by \n\t\texperienced users.");
            Console.WriteLine("-(?|H) \t\tDisplays this usage screen.");
            Console.WriteLine("\nNotes \n---- \nThe parameters enclosed in square brackets ([]) are optional.");
            Console.WriteLine("Press any key to continue...");
            Console.Read();
        }

        /// <summary>
        /// Rewrites one-character input by appending a colon and three-character input by dropping
        /// the trailing backslash, then reports whether any key from IOControl.GetPossibleDrives
        /// contains the result, ignoring case. Two-character input passes through unchanged, so a
        /// value like EF is rejected only by the lookup; empty input, longer input and three
        /// characters not ending in a backslash are rejected outright.
        /// </summary>
        static bool validateDriveLetter(ref string driveLetter)
        {
            Dictionary<string, string> validDrives = IOControl.GetPossibleDrives();

            if (driveLetter.Length > 3 || driveLetter.Length <= 0)
                return false;

            //Input of the form "X", "X:" or "X:\" is normalized to "X:"
            if (driveLetter.Length == 1)
            {
                driveLetter += ":";
            }
            else if (driveLetter.Length == 3)
            {
                if (driveLetter.EndsWith("\\"))
                {
                    driveLetter = driveLetter.Remove(2, 1);
                }
                else
                {
                    return false;
                }
            }

            foreach (var drive in validDrives)
            {
                // The match is by substring of the dictionary key, so a key holding more than the
                // bare letter, for instance E:\, still matches E:.
                if (drive.Key.ToUpper().Contains(driveLetter.ToUpper()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Value overload for callers that only need the verdict; the caller's string is left as it
        /// was.
        /// </summary>
        static bool validateDriveLetter(string driveLetter)
        {
            return validateDriveLetter(ref driveLetter);
        }

        /// <summary>
        /// Lists each candidate drive key with its description; when there are none, it prints a
        /// notice and returns false.
        /// </summary>
        static bool printAttachedDevices()
        {
            Dictionary<string, string> validDrives = IOControl.GetPossibleDrives();
            Console.WriteLine("\nConnected USB Key devices:");
            Console.WriteLine("\n\tDrive Letter\t\tDescription");
            Console.WriteLine("\t------------\t\t-----------");

            if (validDrives.Count == 0)
            {
                Console.WriteLine("\tNo Valid Drive Letters available. Please insert USB key and try again.");
                return false;
            }

            foreach (var drive in validDrives)
            {
                Console.WriteLine("\t{0}\t\t\t{1}", drive.Key, drive.Value);
            }
            return true;
        }

        /// <summary>
        /// Runs the destructive format using the physical-drive handle shandle for disk-wide writes
        /// and volume handles for the filesystem, and returns false after printing a warning if any
        /// step throws. Each raw handle use is bracketed by DangerousAddRef and DangerousRelease,
        /// so the SafeFileHandle cannot be released while its raw value is in use; a failed AddRef
        /// aborts the run.
        /// </summary>
        static bool MakeKey(string driveLetter)
        {
            string driveToOpen = string.Empty;

            try
            {
                bool volLocked = false;
                bool lowLocked = false;
                bool phyLocked = false;

                Console.WriteLine("\nInitializing file system structures...");

                // The physical drive path is resolved from the letter before anything is opened,
                // so both handles refer to the same device.
                driveToOpen = IOControl.GetDrivePath(driveLetter);
                if (verbose)
                    Console.WriteLine("Getting handle for physical drive {0}", driveToOpen);

                SafeFileHandle shandle = IOControl.GetHandle(driveToOpen, true);

                if (verbose)
                    Console.WriteLine("Getting volume handle for drive letter {0}", driveLetter);

                SafeFileHandle vhandle = IOControl.GetHandle(string.Format(@"\\.\{0}", driveLetter), true);

                if (verbose)
                    Console.WriteLine("Unmounting volume handle to prepare for IOCTL calls");

                vhandle.DangerousAddRef(ref volLocked);
                if (!volLocked)
                {
                    throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                }
                // The volume is dismounted before the disk-level writes, so the mounted filesystem
                // is not in use while its partition table changes.
                IOControl.UnmountHandle(vhandle.DangerousGetHandle(), false);
                vhandle.DangerousRelease();
                volLocked = false;

                //Lock volume again to obtain dismount lock but keep volume locks still (until drive handle is closed)
                if (verbose)
                    Console.WriteLine("Releasing handle to volume, retaining volume lock");

                vhandle.DangerousAddRef(ref volLocked);
                if (!volLocked)
                {
                    throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                }
                // The raw handle is closed directly and then marked invalid, so the SafeFileHandle
                // does not close it a second time.
                NativeMethods.CloseHandle(vhandle.DangerousGetHandle());
                vhandle.SetHandleAsInvalid();
                vhandle.DangerousRelease();

                volLocked = false;

                MediaInfo info = new MediaInfo();

                if (verbose)
                    Console.WriteLine("Getting physical drive information");

                shandle.DangerousAddRef(ref phyLocked);
                if (!phyLocked)
                {
                    throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                }
                // The MediaInfo filled here feeds ClearMBR, CreatePartition and both boot-data
                // writes, so it must be read before any of them.
                if (!IOControl.GetPhysicalDriveInfo(shandle.DangerousGetHandle(), ref info))
                {
                    shandle.DangerousRelease();
                    throw new Exception("Could not read required information from USB key. Please ensure USB is working by testing on another computer, or using a different USB key.");
                }

                if (verbose)
                    Console.WriteLine("Clearing existing MBR");

                IOControl.ClearMBR(shandle.DangerousGetHandle(), info);

                if (verbose)
                    Console.WriteLine("Creating dummy partition table");

                IOControl.CreatePartition(shandle.DangerousGetHandle(), info);
                shandle.DangerousRelease();
                phyLocked = false;

                if (verbose)
                    Console.WriteLine("Waiting 400ms for partition creation");

                // Pauses between creating the partition and formatting it, as the verbose message
                // above states.
                System.Threading.Thread.Sleep(400);

                if (verbose)
                    Console.WriteLine("Formatting drive: {0} with cluster size {1}", driveLetter, clusterSize);

                // Formatting goes through the drive letter and uses the cluster size and label
                // fixed during argument parsing.
                IOControl.FormatPartition(driveLetter, clusterSize, volumeLabel);

                if (verbose)
                    Console.WriteLine("Writing boot data to USB key.");

                shandle.DangerousAddRef(ref phyLocked);
                if (!phyLocked)
                {
                    throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                }
                IOControl.WritePhysicalBootData(shandle.DangerousGetHandle(), info);
                shandle.DangerousRelease();
                phyLocked = false;

                if (verbose)
                    Console.WriteLine("Getting new volume handle using existing lock. Unmounting volume for low-level write.");

                // A fresh volume handle is needed because the first one was closed; it is
                // dismounted again before the logical boot data is written.
                SafeFileHandle lhandle = IOControl.GetHandle(string.Format(@"\\.\{0}", driveLetter), false);

                lhandle.DangerousAddRef(ref lowLocked);
                if (!lowLocked)
                {
                    throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                }
                IOControl.UnmountHandle(lhandle.DangerousGetHandle(), false);

                if (verbose)
                    Console.WriteLine("Writing out final partition tables.");
                
                // MSDos is kept when -MSB was given; otherwise FreeDOS boot data is written, even
                // when no boot switch was used.
                if (dosType == IOControl.DosType.None) 
                {
                    dosType = IOControl.DosType.FreeDOS;
                }

                IOControl.WriteLogicalBootData(lhandle.DangerousGetHandle(), info, dosType);

                // Unlocks and closes the volume before the physical drive, dropping the references
                // added above.
                if (!lhandle.IsInvalid)
                {
                    if (verbose)
                        Console.WriteLine("Closing volume handle and releasing lock");

                    IOControl.unlockDrive(lhandle.DangerousGetHandle());
                    NativeMethods.CloseHandle(lhandle.DangerousGetHandle());
                    lhandle.SetHandleAsInvalid();
                    lhandle.DangerousRelease();
                    lowLocked = false;
                }

                if (!shandle.IsInvalid)
                {
                    if (verbose)
                        Console.WriteLine("Closing drive handle and releasing lock");

                    shandle.DangerousAddRef(ref phyLocked);
                    if (!phyLocked)
                    {
                        throw new Exception("Unable to safely use USB key. Please ensure no other applications are using this USB key and try again.");
                    }
                    IOControl.unlockDrive(shandle.DangerousGetHandle());
                    NativeMethods.CloseHandle(shandle.DangerousGetHandle());
                    shandle.SetHandleAsInvalid();
                    shandle.DangerousRelease();
                    phyLocked = false;
                }
                
                // A final 2-second wait after both handles are closed, before Execute goes on to
                // copy files onto the drive.
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception e)
            {
                // The default message of a parameterless Exception contains 'System.Exception', so
                // it is not shown; the generic warning is printed in every case.
                if (e.Message != string.Empty && !e.Message.Contains("'System.Exception'"))
                {
                    Console.WriteLine("\n *** Error: " + e.Message);
                }
                Console.WriteLine("\n *** Warning: Error during USB Key creation. Please verify key works properly and that no other programs are attempting to use the key, then try again.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Extracts every manifest resource of the running assembly to the drive root, mapping
        /// PRIDABEX.Resources.Locale.&lt;name&gt; to Locale\&lt;name&gt; and stripping
        /// PRIDABEX.Resources. from the rest. For example, a resource named
        /// PRIDABEX.Resources.Locale.abc.txt lands at E:\Locale\abc.txt. Existing files are
        /// overwritten because of FileMode.Create; the method returns true once the loop ends, and
        /// I/O exceptions propagate to Main.
        /// </summary>
        static bool CopyDOS(string driveLetter)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            string[] resourceNames = assembly.GetManifestResourceNames();

            //create empty locale folder, since the resources are not capable of making/containing empty folders
            Directory.CreateDirectory(driveLetter + "\\Locale");

            //copy all DOS bootable resource files to USB key.
            foreach (string resourceName in resourceNames)
            {
                string fileName = string.Empty;
                if (resourceName.Contains("Locale"))
                {
                    fileName = resourceName.Replace("PRIDABEX.Resources.Locale.", "Locale\\");
                }
                else
                {
                    fileName = resourceName.Replace("PRIDABEX.Resources.", "");
                }

                System.IO.Stream input = assembly.GetManifestResourceStream(resourceName);
                FileStream output = new FileStream(driveLetter + "\\" + fileName, System.IO.FileMode.Create);
                BinaryReader reader = new BinaryReader(input);
                BinaryWriter writer = new BinaryWriter(output);

                // Each resource is read whole into one buffer of its full length, then written in
                // a single call.
                byte[] buffer = new byte[input.Length];

                reader.Read(buffer, 0, (int)input.Length);
                writer.Write(buffer);
                writer.Flush();
            }

            return true;
        }

        /// <summary>
        /// The relative path field is resolved against the current working directory; a missing
        /// folder returns false, which Execute reports as FILE_COPY_FAILED.
        /// </summary>
        static bool CopyField(string driveLetter)
        {
            //copy contents of field folder, if exists, to boot drive.
            if (Directory.Exists("field"))
            {
                if (DirectoryCopy("field", driveLetter + "\\", true) == ReturnCodes.PASSED)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies files and, when copySubDirs is true, subdirectories recursively into destDirName,
        /// stopping at the first failure. Existing destination files are not overwritten, so a file
        /// already on the key makes CopyTo throw and the method return FILE_COPY_FAILED.
        /// </summary>
        private static ReturnCodes DirectoryCopy(
            string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                try
                {
                    file.CopyTo(temppath, false);
                    // The carriage return moves back to the start of the line so progress stays on
                    // one line; the trailing spaces clear leftover characters from a longer
                    // previous name.
                    Console.Write("\rCopying file: {0}     ", file.Name);
                }
                catch (Exception)
                {
                    return ReturnCodes.FILE_COPY_FAILED;
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                // Uses the subdirectory list read at the top; each recursive result is checked, so
                // a failure at any depth ends the whole copy.
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    if (DirectoryCopy(subdir.FullName, temppath, copySubDirs) != ReturnCodes.PASSED)
                    {
                        return ReturnCodes.FILE_COPY_FAILED;
                    }
                }
            }
            return ReturnCodes.PASSED;
        }
        
        /// <summary>
        /// Picks clusterSize from the whole number of GiB reported by IOControl.GetDriveSize: under
        /// 8 gives 4096, 8 to 15 gives 8192, and 16 to 31 gives 16384. Below 1 GiB, or at 32 GiB
        /// and above, it prints the size and returns false, which makes Execute skip formatting.
        /// </summary>
        static bool checkClusterSize(string driveLetter)
        {
            ulong driveSize = IOControl.GetDriveSize(driveLetter);

            if (driveSize < GB)
	        {
	            Console.WriteLine("USB Key sizes below 1GB are not supported. Please insert a USB with a size of 1GB or larger.");
	            // The size is printed in MiB here; for example, a 536,870,912-byte key shows 512.
	            Console.WriteLine("Your USB key size: {0}", (driveSize / MB));
                return false;
	        }
	
        	// Integer division truncates: a 15,000,000,000-byte key gives 13 and therefore 8192,
        	// while a drive of exactly 34,359,738,368 bytes gives 32 and is rejected.
        	uint size = (uint)(driveSize / GB);
        	
            if (size < 8)
        	{
        		clusterSize = 4096;
                return true;
        	}
        	else if (size >= 8 && size < 16)
        	{
        		clusterSize = 8192;
                return true;
        	}
        	else if (size >= 16 && size < 32)
        	{
        		clusterSize = 16384;
                return true;
        	}
        	else
        	{
	            Console.WriteLine("USB Key sizes over 32GB are currently not supported. Please insert a USB Key between 1GB and 32GB in size.");
	            // Here the printed size is in whole GiB, not MiB as in the message above.
	            Console.WriteLine("Your USB key size: {0}", size);
                return false;
        	}
        }

        /// <summary>
        /// Keeps only ASCII characters, then drops those listed in the switch and appends all
        /// others in order; for example, My.Key*1 becomes MyKey1. Length is not limited here, since
        /// Execute trims the label to 11 characters afterwards.
        /// </summary>
        static string parseLabel(string badLabel) 
        {
            string goodLabel = "";

            // Remove extended (non ascii) characters 
            badLabel = new string(badLabel.Where(charac => charac <= 127).ToArray());

            // Remove bad characters
            foreach(char c in badLabel)
            {
                switch(c)
                {
                    case '"':
                    case '*':
                    case '+':
                    case ',':
                    case '.':
                    case '/':
                    case ':':
                    case ';':
                    case '<':
                    case '=':
                    case '>':
                    case '?':
                    case '[':
                    case '\\':
                    case ']':
                    case '|':
                        break;
                    default:
                        goodLabel += c;
                        break;
                }
            }

            return goodLabel;
        }


    }

    /// <summary>
    /// Values returned from Main, so they become the process exit code; PASSED is the only success
    /// value.
    /// </summary>
    public enum ReturnCodes
    {
        PASSED = 0, 
        BAD_DRIVE_LETTER = 1, 
        FORMAT_FAILED = 2,
        FILE_COPY_FAILED = 3,
        UNKNOWN_ERROR = 4,
        NO_DRIVE_AVAILABLE = 5,
        BAD_COMMANDLINE_ARG = 6,
    };
}
