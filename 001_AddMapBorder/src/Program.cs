using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace AddMapBorder
{
    class Program
    {
        static void Main(string[] args)
        {
            do
            {
                Console.WriteLine("---------------------------------");
                Console.WriteLine(" Add mapBorder around a map file. ");
                Console.WriteLine("---------------------------------");

                string selfPath = Assembly.GetEntryAssembly().Location;
                int lastSeparator = selfPath.LastIndexOf(Path.DirectorySeparatorChar);
                string folderPath = selfPath.Substring(0, lastSeparator);
                string mapName = "";

                bool toAsk = true;

                while (toAsk || !File.Exists(folderPath + "/" + mapName))
                {
                    if (!toAsk)
                    {
                        Console.WriteLine("Can't find the map : " + folderPath + "/" + mapName + ".");
                        Console.WriteLine("\n\n\n");
                    }
                    else
                    {
                        toAsk = false;
                    }
                    Console.WriteLine("Enter the reference map name : ");
                    mapName = Console.ReadLine();
                    Console.WriteLine("Check file existence... ");
                }
                Console.WriteLine("File exist ! ");


                string contents = File.ReadAllText(folderPath + "/" + mapName);

                List<Tuple<int, int, int>> IDs = GetIDs(folderPath); //int 1 = ID; int 2 = min; int 3 = max
                Tuple<int, int> size = GetSize(contents);
                int sizeX = size.Item1;
                int sizeY = size.Item2;
                List<int> gids = GetGID(contents);



                string GIDstr = @"(<tile gid=\"")" + @"\d{1,}" + @"(\""" + @"/>)";
                Regex r = new Regex(GIDstr);
                Match GIDmatch = r.Match(contents);

                int loop = 0;
                int pos = 0;

                List<List<int>> perimeter = new List<List<int>>();
                Random rnd = new Random();

                for (int j = 0; j < 4; j++)
                {
                        perimeter.Add(GenerateLine(j % 2 == 0 ? size : new Tuple<int, int>(sizeY, sizeX), IDs, rnd));
                }



                do
                {
                    // The loop counter spans every layer in order, so pos is the index within the
                    // current layer and loop / (sizeX * sizeY) is the layer number; with a 10x8
                    // map, loop 85 is layer 1, pos 5.
                    pos = loop % (sizeX * sizeY);
                    // Selects only the outer ring: first row, last row, first column or last
                    // column. The last-row test uses > rather than >=, so the bottom-left tile
                    // falls through to the first-column test instead.
                    if(pos < sizeX || pos > sizeX * sizeY - sizeX || pos % sizeX == 0 || (pos + 1) % sizeX == 0)
                    {

                        // gidpos doubles as an index into the tileset firstgid list, which assumes
                        // one tileset declared per layer and in the same order.
                        int gidpos = loop / (sizeX * sizeY);
                        int gid = gids[gidpos];

                        int border = 0;
                        int pos_BorderArray = 0;
                        
                        // Layer 1's border is cleared to gid 0; layer 2 gets border pieces; every
                        // other layer is rewritten with its own tileset's firstgid.
                        switch(gidpos)
                        {
                            case 1:
                                gid = 0;
                                break;
                            case 2:

                                

                                // The order of these tests decides which side owns a corner tile:
                                // top first, then right, then bottom, then left.
                                if (pos < sizeX)
                                {
                                    border = 0;
                                    // The top side is read from its line back to front, so the
                                    // pieces run the other way round the ring.
                                    pos_BorderArray = sizeX - pos - 1;
                                }
                                else if ((pos + 1) % sizeX == 0)
                                {
                                    border = 1;
                                    pos_BorderArray = sizeY - pos/sizeX - 1;
                                }
                                else if (pos > sizeX * sizeY - sizeX)
                                {
                                    border = 2;
                                    pos_BorderArray = pos - (sizeX * sizeY - sizeX);

                                }
                                else
                                {
                                    border = 3;
                                    pos_BorderArray = pos / sizeX;
                                }
                                // Piece IDs from infos.txt are relative to the layer 2 tileset, so
                                // its firstgid is added to make them map gids.
                                gid = perimeter[border][pos_BorderArray] + gids[2];
                                break;

                        }


                    
                        // Removing then inserting at the same index keeps later matches valid,
                        // because the search resumes just past this index.
                        contents = contents.Remove(GIDmatch.Index, GIDmatch.ToString().Length);
                        contents = contents.Insert(GIDmatch.Index, @"<tile gid=""" + gid + @"""/>");
                    }
                    // Searching from Index + 1 instead of NextMatch is needed because the text was
                    // edited and the old match no longer points into it.
                    GIDmatch = r.Match(contents, GIDmatch.Index + 1);
                    ++loop;
                } while (GIDmatch.ToString() != "");

                // The map file is overwritten in place, with no backup.
                File.WriteAllText(folderPath + "/" + mapName, contents);

                Console.WriteLine("Press ESC to stop or just press any button to continue...");
            } while (Console.ReadKey(true).Key != ConsoleKey.Escape);

        }


        static List<int> GetGID(string contents)
        {
            List<int> firstGID = new List<int>();

            // Captures the opening quote and the digits that follow; the prefix length is removed
            // below to leave only the number.
            string GIDstr = @"(<tileset firstgid=" + "\"" + @")\d{1,}";
            Regex r = new Regex(GIDstr);
            Match GIDmatch = r.Match(contents);
            

            while (GIDmatch.ToString() != "")
            {
                    int intLength = "<tileset firstgid=\"".Length;
                    int totLength = GIDmatch.ToString().Length;
                    string firstTileGIDstr = GIDmatch.ToString().Substring(intLength, totLength - intLength);
                    int firstTileGID = int.Parse(firstTileGIDstr);

                    firstGID.Add(firstTileGID);

                // Every tileset firstgid is collected in file order; Main indexes this list by
                // layer number.
                GIDmatch = r.Match(contents, GIDmatch.Index + 1);
            }

            return firstGID;
        }

        /// <summary>
        /// Each a/b/c triple found anywhere in infos.txt becomes (ID, min, max) in file order.
        /// Entry 0 is the plain wall piece, entry 1 the angle piece and entry 2 the piece placed
        /// near the end; the rest are random patterns. Main needs at least three entries.
        /// </summary>
        static List<Tuple<int, int, int>> GetIDs(string folderPath)
        {
            if (!File.Exists(folderPath + "/infos.txt"))
            {
                Console.WriteLine("Can't find infos.xml at " + folderPath + "/infos.txt.");
                Console.WriteLine("Press any key to exit.");
                Console.ReadKey();
                Environment.Exit(0);
            }
            
            List<Tuple<int, int, int>> ret = new List<Tuple<int, int, int>>();

            string contents = File.ReadAllText(folderPath + "/infos.txt");

            string IDsstr = @"\d{1,}(/)\d{1,}(/)\d{1,}";
            Regex r = new Regex(IDsstr);
            Match IDmatch = r.Match(contents);
            

            while (IDmatch.ToString() != "")
            {                
                string idstr = IDmatch.ToString();

                int firstSlashPos = idstr.IndexOf("/");
                int secondSlashPos = idstr.IndexOf("/", firstSlashPos + 1);

                int ID = int.Parse(idstr.Substring(0, firstSlashPos));
                int minLength = int.Parse(idstr.Substring(firstSlashPos + 1, secondSlashPos - (firstSlashPos + 1)));
                int maxLength = int.Parse(idstr.Substring(secondSlashPos + 1, idstr.Length - (secondSlashPos + 1)));

                ret.Add(new Tuple<int, int, int>(ID, minLength, maxLength));

                IDmatch = IDmatch.NextMatch();
            }
            return ret;
        }



        static Tuple<int, int> GetSize(string contents)
        {
            int IDXstart = contents.IndexOf(@"width=""");
            int IDXend = IDXstart == -1 ? -1 : contents.IndexOf(@"""", IDXstart + @"width=""".Length);

            // The first width and height attributes in the file are taken as the map size.
            int IDYstart = contents.IndexOf(@"height=""");
            int IDYend = IDYstart == -1 ? -1 : contents.IndexOf(@"""", IDYstart + @"height=""".Length);

            if (IDXstart == -1 || IDXend == -1 || IDYstart == -1 || IDYend == -1)
            {
                Console.WriteLine("Can't find map size...");
                Console.WriteLine("Press any key to exit.");
                Console.ReadKey();
                Environment.Exit(0);
            }

            IDXstart += @"width=""".Length;
            IDYstart += @"height=""".Length;
            int IDX = int.Parse(contents.Substring(IDXstart, IDXend - IDXstart));
            int IDY = int.Parse(contents.Substring(IDYstart, IDYend - IDYstart));

            return new Tuple<int, int>(IDX, IDY);
        }




        static List<int> GenerateLine(Tuple<int, int> size, List<Tuple<int, int, int>> IDs, Random rnd)
        {
            // The line holds exactly size.Item1 entries, the length of its side: one angle at each
            // end plus size.Item1 - 2 in between.
            List<int> line = new List<int>(); //Entire perimeter, loops over

            line.Add(IDs[1].Item1); //prepare angle

            int sizeBeforePattern = 0; //How many blocks have been written before fueling the next segment

            int lastPattern = 0; //ID of the last pattern picked up

            int idBefPat = IDs[1].Item2; //How many blocks before first segment.


            while (line.Count < size.Item1 - 1) //We keep going till we reach the size (-1 because we will add a method to stop walls, adding patterns.) 
            {
                Tuple<int, int, int> wallsegm = IDs[0]; //Will be the segment used next (cave stones)

                if (sizeBeforePattern + idBefPat <= line.Count) //If we reach the maximum for cave stones (random max)
                {

                    

                    do //We NEED to pick up a different pattern. Not taking in account '2 caves stones '.
                    {
                        // rnd.Next has an exclusive upper bound, so any entry from index 2 up to
                        // the last can be picked. With only three entries this always yields entry
                        // 2, which is then taken again, as no other pattern exists.
                        wallsegm = IDs[rnd.Next(0, IDs.Count - 2) + 2]; //Gen next pattern. -2 because angle patterns are removed, and we add 2 to skip them. (And we loop again if the same pattern is picked up 2 times.)

                    } while (lastPattern == wallsegm.Item1 && IDs.Count > 3);



                    // The upper bound is exclusive, so max itself is never drawn.
                    idBefPat = rnd.Next(wallsegm.Item2, wallsegm.Item3); //Generate max rand size of cave stone section
                    sizeBeforePattern = line.Count; //Update size

                    if (sizeBeforePattern + wallsegm.Item3 >= size.Item1) //If we are nearly at the end of the line (cant fit pattern)
                    {
                        int segmentSize = size.Item1 - sizeBeforePattern; //Get nb of empty blocks to come back lacking angle block
                        
                        if (segmentSize >= IDs[2].Item3) //If we can fit angle somewhere else (3)
                        {
                            wallsegm = IDs[2]; //Fit it and so on
                        } 
                        else //Else, remove enough position blocks to fit angle
                        {
                            // Writes the end piece back at sizeX - max, overwriting a piece
                            // already placed there.
                            line[size.Item1 - IDs[2].Item3] = IDs[2].Item1;
                            wallsegm = IDs[0]; //Then fit angle
                        }
                        
                        // 999 keeps the pattern branch from firing again before the line is full.
                        idBefPat = 999; //And get back to default (999 so it can't reloop)
                    }

                    lastPattern = wallsegm.Item1; //Update current pattern 
                }

                line.Add(wallsegm.Item1); //Add information
            }


            line.Add(IDs[1].Item1); //Close the angle
            return line; //Return the line generated
        }

    }

}
