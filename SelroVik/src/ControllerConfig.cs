/*
 * Holds a controller's whole configuration in memory and converts it to and from a file. The file
 * is a 34-byte header followed by three shared static byte arrays: cpflash holds the
 * file-configuration block, the info blocks and the 64-byte structure blocks; cpse holds schedule
 * data, then 16-byte name slots, then 32-byte comment slots, each section starting on a 64-byte
 * boundary; cpuce is one 64-byte block. Loading runs fileTocparrays, then cpdataarraysToclass,
 * which checks the counts and parses the arrays into the data, data_se, data_sen and data_sec
 * objects. Saving runs cpdataarraysFromclass, which recomputes every count and offset and refills
 * the arrays, and then fileFromcparrays. The nested types each own a fixed byte layout with
 * matching to/from methods, and CPDATA_EEPROM keeps runtime settings in a separate 528-byte file
 * and keeps the yearly clock-change flags and the UTC offset in step with the system date.
 */
using System;
using System.IO;
using System.Text;

namespace SelroVik
{
    /// <summary>
    /// Holds the capacity and code constants, the static byte images shared by every instance and,
    /// per instance, the parsed objects for one configuration. The nested types define the byte
    /// layout of each record that goes into those images.
    /// </summary>
    public class ControllerConfig
    {
        public const ushort CPMODBUS_CAPT_NB = 16;						// taille de la table des capt utilise par le protocol modbus
        public const ushort CPCOMMENT_SIZE = 32;						// taille des commentaires ecran PC
        public const ushort CPNAME_SIZE = 11;							// taille des noms des param (affichage ecran PC)
        /// <summary>
        /// Each name takes 16 bytes in cpse: 11 bytes of name followed by 5 bytes that the
        /// converters never fill. Name slot n therefore starts 16 × n bytes past the start of the
        /// name section, so the 242 fixed slots take 3872 bytes.
        /// </summary>
        public const ushort CPNAME_OCCUPANCY = CPNAME_SIZE + 5;			// place reservee en eeprom
        /// <summary>
        /// Used as the byte count when each uint password is copied, so it equals the 4 bytes that
        /// BitConverter.GetBytes returns for a uint. It also serves as the number of passwords
        /// stored before the location, giving the 16-byte step over the first password group.
        /// </summary>
        public const ushort CPIHM_USERLEVEL = 4;						// nb pieces du password actif

        /// <summary>
        /// Sixteen 4-byte DALI group records fill block 0 of the DALI section, and the 16 types at
        /// 16 bytes each fill four more blocks, which is why that section is 5 blocks long.
        /// </summary>
        public const ushort CPDALI_GR_NB = 16;							// nb gr dali
        public const ushort CPDALI_TYPE_NB = 16;						// nb types dali
        /// <summary>
        /// The 64 ballast masks are 2 bytes each and split 32 per block over two 64-byte blocks.
        /// </summary>
        public const ushort CPDALI_BAL_NB = 64;							// nb ballasts dali

        /// <summary>
        /// DMX groups are stored at 2 bytes each across three 64-byte blocks of 32, 32 and 26
        /// groups, so 90 groups use the first 52 bytes of the third block and 12 reserved bytes
        /// fill the rest of it.
        /// </summary>
        public const ushort CPDMX_GR_NB = 90;							// nb gr dmx (en theorie il peut aller jusqu'a 1024 mais en pratique on a pas plus de 12bits utilisees pour donner la selection du gr (voir tab de 256*12bits max) 
        public const ushort CPDMX_TYPE_NB = 16;							// nb types dmx
        /// <summary>
        /// 216 channels at 2 bytes take 432 bytes, spread over seven 64-byte blocks; the seventh
        /// block carries the last 24 channels in its first 48 bytes and 16 zero bytes after them.
        /// </summary>
        public const ushort CPDMX_CHANNEL_NB = 216;						// 216 channels dmx

        /// <summary>
        /// Also the number of bits in each 4-byte projvalid set and the length of the projection
        /// name and comment arrays, all 32 of which are stored whatever the counts say.
        /// </summary>
        public const ushort CPPROJ_NB = 32;								// nb projections
        public const ushort CPPROJ_DALINB = 16;							// nb projections dali par defaut 
        /// <summary>
        /// 32 two-byte sensor records fill exactly one 64-byte block.
        /// </summary>
        public const ushort CPCAPT_NB = 32;								// nb capt
        /// <summary>
        /// 8 DALI sensor records of 8 bytes fill exactly one 64-byte block.
        /// </summary>
        public const ushort CPDALI_CAPT_NB = 8;							// nb capt dali
        /// <summary>
        /// Caps projtype.nb when a file is loaded and sizes data_se.projtype; the serializers index
        /// data_se.projtype only up to projtype.nb.
        /// </summary>
        public const ushort CPPROJ_TYPE_NB = 16;						// nb type de projection
        /// <summary>
        /// Sizes CPPROJSET and the projection-type name and comment arrays; all 32 of those names
        /// and comments are stored in every file, unlike the schedule records that follow
        /// projtype.nb.
        /// </summary>
        public const ushort CPPROJ_TYPE_NBMAX = 32;						// nb type de projection max
        /// <summary>
        /// Upper bound for projcolor16.nb × projtype.nb; cpdataarraysToclass rejects a file above
        /// it and CPDATA preallocates this many color records, names and comments.
        /// </summary>
        public const ushort CPPROJ_COLOR_NB = 2048;						// nb proj color
        public const ushort CPAMB_NBMAX = 512;							// nb amb max
        /// <summary>
        /// Largest amb.nb accepted on load; it also sizes the ambiance name and comment arrays in
        /// data_sen and data_sec.
        /// </summary>
        public const ushort CPAMB_NB = 255;								// nb amb
        /// <summary>
        /// Ambiance lists are 16 bytes each and pack four to a 64-byte block, so 128 lists take at
        /// most 32 blocks.
        /// </summary>
        public const ushort CPAMB_LIST_NB = 128;						// nb listes
        public const ushort CPAMBCW_NB = 256;							// nb scenes ambcw
        /// <summary>
        /// The *_NBMAX value (256) sizes the preallocated scenario array in CPDATA, while
        /// CPSCNDYN_NB (255) is the limit checked on load and the size of the name and comment
        /// arrays.
        /// </summary>
        public const ushort CPSCNDYN_NBMAX = 256;						// nb sceanrio max
        public const ushort CPSCNDYN_NB = 255;							// nb scenarios
        /// <summary>
        /// Each scenario holds 60 two-byte commands which, with 4 validity bytes in front and 4
        /// reserved bytes behind, fill its 128-byte record.
        /// </summary>
        public const ushort CPSCNDYN_STEPNB = 60;						// nb steps
        /// <summary>
        /// As for scenarios, the 256-entry maximum sizes the condition array in CPDATA and the 255
        /// count below is the load limit.
        /// </summary>
        public const ushort CPCOND_NBMAX = 256;							// nb cond max
        public const ushort CPCOND_NB = 255;							// nb cond
        public const ushort CPCOND_LIST_NB = 128;						// nb listes cond
        /// <summary>
        /// Six 9-byte clauses fill bytes 0 to 53 of each 64-byte condition record.
        /// </summary>
        public const ushort CPCOND_BASENB = 6;							// nb cond base par cond
        /// <summary>
        /// Day, week and month counts are capped by these values on load, and each constant also
        /// sizes a schedule array in data_se and a name and a comment array.
        /// </summary>
        public const ushort CPCAL_DAY_NB = 128;							// nb types jours
        /// <summary>
        /// Each day type has 60 four-byte steps, which is why a day record takes 240 bytes.
        /// </summary>
        public const ushort CPCAL_DAYSTEPNB = 60;						// nb steps journee
        public const ushort CPCAL_WEEK_NB = 64;							// nb schemas
        public const ushort CPCAL_MONTH_NB = 64;						// nb mois definis
        /// <summary>
        /// Year records are 384 bytes each and have neither name nor comment slots.
        /// </summary>
        public const ushort CPCAL_YEAR_NB = 28;							// nb annees definis
        /// <summary>
        /// Screen lines are one 64-byte block each, at most 40.
        /// </summary>
        public const ushort CPSCREEN_LN_NB = 40;						// nb description affichage ecran (max)
        /// <summary>
        /// Plan entries are 5 bytes each in the schedule section, at most 60.
        /// </summary>
        public const ushort CPPLAN_PROJ_NB = 60;						// nb projection simplifiees pour plan
        /// <summary>
        /// Sizes both scene arrays in data_se; the position table holds 4 entries per scene, 64
        /// entries of 8 bytes, hence its 512 bytes.
        /// </summary>
        public const ushort CPDALISCENE_NB = 16;						// nb scenes dali
        public const ushort CPBP_NB = 256;								// nb index de balance
        public const ushort CPBP_LIST_NB = 128;							// nb index de balance (listes)
        /// <summary>
        /// The clock-change tables cover 28 year slots; the current slot is (year − 2000) % 28, so
        /// 2030 uses slot 2 and 2028 reuses slot 0.
        /// </summary>
        public const ushort CP_CHGTHIVETE_NB = 28;						// nb annees dates chg heure
        /// <summary>
        /// Values of uce.chgthourenable: only DEF and SPEC let the clock-change methods run, DEF
        /// taking dates from the built-in default table and SPEC from data_se.chgthivete.
        /// </summary>
        public const ushort CPCHGTHIVETE_NO = 0;						// pas de changmt heure
        public const ushort CPCHGTHIVETE_DEF = 1;						// change hve rete par defaut
        public const ushort CPCHGTHIVETE_SPEC = 2;						// changmt heure specialise
        /// <summary>
        /// Flag bits in each hivete byte: the winter bit set means that year's change to winter
        /// time has been applied, the summer bit likewise for summer time. Setting the summer bit
        /// goes with adding one hour to the UTC offset and setting the winter bit with removing
        /// one.
        /// </summary>
        public const byte CPCHGTHIVETE_TOHIVERMASK = 1;					// ChgThiverte  (bit 0 du tableau hivate)
        public const byte CPCHGTHIVETE_TOETEMASK = 2;					// ChgThiverte  (bit 1 du tableau hivate)

        // /!!!!!\ cf etat variables detect + defaut pour les malus cf CP.h
        public const ushort CPDETECT_DAREL = 0x0100;					// dali entree reluxmetre
        public const ushort CPDETECT_DAREL4 = 0x0200;					// dali entree reluxmetre x4
        public const ushort CPDETECT_DALUX = 0x0300;					// sonde dali tout en un (non relative)
        public const ushort CPDETECT_DATHER = 0x0400;					// entree dali astro CP
        public const ushort CPDETECT_MODBUSUINT = 0xFF00;				// entree modlbus type unsigned int
        public const ushort CPDETECT_MODBUSSINT = 0xFE00;				// entree modlbus type signed int
        public const ushort CPDETECT_MODBUSUCHAR = 0xFd00;				// entree modlbus type unsigned char
        public const ushort CPDETECT_MODBUSSCHAR = 0xFd01;				// entree modlbus type signed char    // /!!!!!\ les deux derniers bits doivent etre diff

        /// <summary>
        /// Mode bits OR-ed into CPfileconf.cpmode. Only CPMODE_DALI2 is tested when laying out the
        /// arrays, where it adds seven structure blocks and 32 name and 32 comment slots for a
        /// second DALI line.
        /// </summary>
        public const ushort CPMODE_DALI = 1;							// modes du master
        public const ushort CPMODE_DMX = 2;
        public const ushort CPMODE_DETECT = 4;
        public const ushort CPMODE_BP = 8;
        public const ushort CPMODE_WEB = 16;
        public const ushort CPMODE_DALI2 = 32;

        public const byte CPSCREEN_DATAMSB_ASCII = 0;					// octet msb d'un 2 octets pour descriptif ecran ascii composé de 0 + code ascii du caract
        public const byte CPSCREEN_DATAMSB_GEN = 1;						// lsb infos gen
        public const byte CPSCREEN_DATAMSB_PROJPGMNAME = 2;				// lsb nom programme proj
        public const byte CPSCREEN_DATAMSB_PROJVALUE = 3;				// lsb nom valeur proj
        public const byte CPSCREEN_DATAMSB_CAPTVALUE = 4;				// lsb valeur du capteur
        public const byte CPSCREEN_DATAMSB_DALIGRSTAT = 5;				// lsb statut dali : gr dali + balun
        public const byte CPSCREEN_DATAMSB_COUNTERS_H = 6;				// compteurs heures
        public const byte CPSCREEN_DATAMSB_COUNTERS_MIN = 7;			// compteurs mins
        public const byte CPSCREEN_DATAMSB_PROJREFDETECTVALUE = 8;		// value of the detection

        public const byte CPSCREEN_DATALSB_GEN_DATE = 0;				// valeurs pour les octet lsb pour affichage descriptif ecran d'infos gen
        public const byte CPSCREEN_DATALSB_GEN_JNAME = 1;
        public const byte CPSCREEN_DATALSB_GEN_J7 = 2;
        public const byte CPSCREEN_DATALSB_GEN_J28 = 3;
        public const byte CPSCREEN_DATALSB_GEN_HOUR = 4;
        public const byte CPSCREEN_DATALSB_GEN_MIN = 5;
        public const byte CPSCREEN_DATALSB_GEN_IHMRUNNAME = 6;
        public const byte CPSCREEN_DATALSB_GEN_RUNDAYNAME = 7;
        public const byte CPSCREEN_DATALSB_GEN_SEC = 8;
        public const byte CPSCREEN_DATALSB_GEN_ASTROLHOUR = 9;
        public const byte CPSCREEN_DATALSB_GEN_ASTROLMIN = 10;
        public const byte CPSCREEN_DATALSB_GEN_ASTROCHOUR = 11;
        public const byte CPSCREEN_DATALSB_GEN_ASTROCMIN = 12;

        /// <summary>
        /// Run types sit two bits up, so the codes step by 4 (CPRUN_CALYEAR is 4, CPRUN_AMB 20,
        /// CPRUN_RAZ 60) and the two low bits stay clear.
        /// </summary>
        public const byte CPRUN_UNAFF = 0;								// cf i2c_process qui utilise cpstruct pour faire les run!!!
        public const byte CPRUN_CALYEAR = (0x01 << 2);
        public const byte CPRUN_CALMONTH = (0x02 << 2);
        public const byte CPRUN_CALWEEK = (0x03 << 2);
        public const byte CPRUN_CALDAY = (0x04 << 2);
        public const byte CPRUN_AMB = (0x05 << 2);
        public const byte CPRUN_AMBLIST = (0x06 << 2);
        public const byte CPRUN_SCNDYN = (0x07 << 2);
        public const byte CPRUN_COND = (0x08 << 2);
        public const byte CPRUN_CONDLIST = (0x09 << 2);
        public const byte CPRUN_AMBCW = (0x0a << 2);
        public const byte CPRUN_BPLIST = (0x0b << 2);
        public const byte CPRUN_FREEZE = (0x0e << 2);
        public const byte CPRUN_RAZ = (0x0f << 2);

        // validit sur Dali/Dmx facultative
        public const ushort CPDYN_END = 0x0000;				 // cf carto sc dyn = fin du programme OBLIGATOIRE
        /// <summary>
        /// Opcodes sit in the top nibble of each 16-bit scenario command, so the values step by
        /// 0x1000 and leave 12 bits below for an argument.
        /// </summary>
        public const ushort CPDYN_PROGTIME = 0x1000;			// times en 10ms
        public const ushort CPDYN_SETA = 0x2000;
        public const ushort CPDYN_NEXTTIME = 0x3000;
        public const ushort CPDYN_GOTO = 0x4000;
        public const ushort CPDYN_LOOP = 0x5000;
        public const ushort CPDYN_GTS = 0x6000;
        public const ushort CPDYN_CTS = 0x7000;
        public const ushort CPDYN_RANDOMIZE = 0x8000;
        public const ushort CPDYN_DALISCENE = 0x9000;

        public const ushort CP_MAXPROJNB = CPPROJ_NB;
        /// <summary>
        /// Splits a scenario command word: cmd &amp; 0xF000 gives the opcode, one of the CPDYN_*
        /// values aliased below, and cmd &amp; 0x0FFF its argument. 0x1064 decodes to
        /// CP_SCNCMD_WAITTIME with argument 0x064, that is 100.
        /// </summary>
        public const ushort CP_SCN_PRGTYPE_MASK = 0xF000;
        public const ushort CP_SCNCMD_STOPORRETURN = CPDYN_END;
        public const ushort CP_SCNCMD_WAITTIME = CPDYN_PROGTIME;
        public const ushort CP_SCNCMD_ACTAMB = CPDYN_SETA;
        public const ushort CP_SCNCMD_WAITRND = CPDYN_NEXTTIME;
        public const ushort CP_SCNCMD_GOTOSTEP = CPDYN_GOTO;
        public const ushort CP_SCNCMD_NXGOTOSTEP = CPDYN_LOOP;
        public const ushort CP_SCNCMD_GOTOSEQ = CPDYN_GTS;
        public const ushort CP_SCNCMD_GOSUBSEQ = CPDYN_CTS;
        public const ushort CP_SCNCMD_RNDGOTOAMBLIST = CPDYN_RANDOMIZE;
        public const ushort CP_SCNCMD_DALI_SCENE = CPDYN_DALISCENE;
        public const ushort CP_SCNCMD_TIMEMASK = 0x0FFF;
        public const ushort CP_SCN_ACTAMB_MASK = 0x0FFF;
        /// <summary>
        /// 0x100 is bit 8 of the 12-bit argument, just above a one-byte ambiance number, so ACTAMB
        /// arguments 0x000 to 0x0FF stay below it.
        /// </summary>
        public const ushort CP_SCNCMD_ACTAMB_LIST = 0x0100;				// au-dessus d'un code amb (1 octet): une liste
        public const ushort CP_SCNCMD_ACTAMB_SWITCH = CP_SCNCMD_ACTAMB_LIST;
        public const byte CP_SCNRETURN_MAXRETURN = 3;					// taille de la pile de retour
        /// <summary>
        /// Matches the 16 bytes of each CPAMBLIST record, one byte per ambiance.
        /// </summary>
        public const byte CP_SCNAMBLIST_MAXAMBLIST = 16;				// nb amb d'une liste
        public const byte CP_HALTERMIDDLE = 64;
        public const byte CP_HALTERPLUSMIDDLE = 164;

        /// <summary>
        /// RUNTYPE values equal the CPRUN_* codes, so a run type byte and the enum share the same
        /// numbers: AMB is 20, SCNDYN 28.
        /// </summary>
        public enum RUNTYPE { OFF = CPRUN_UNAFF, ANNUAL = CPRUN_CALYEAR, MONTH = CPRUN_CALMONTH, WEEK = CPRUN_CALWEEK, DAY = CPRUN_CALDAY, AMB = CPRUN_AMB, AMBLIST = CPRUN_AMBLIST, SCNDYN = CPRUN_SCNDYN, COND = CPRUN_COND, CONDLIST = CPRUN_CONDLIST, AMBCW = CPRUN_AMBCW }
        /// <summary>
        /// RUNMAX gives, per run type, the capacity constant of the matching item array, for
        /// example 255 ambiance programs and 128 condition lists.
        /// </summary>
        public enum RUNMAX { MONTH = CPCAL_MONTH_NB, WEEK = CPCAL_WEEK_NB, DAY = CPCAL_DAY_NB, AMBPGM = CPAMB_NB, AMBLIST = CPAMB_LIST_NB, AMBCW = CPAMBCW_NB, SCNDYN = CPSCNDYN_NB, COND = CPCOND_NB, CONDLIST = CPCOND_LIST_NB }

        public const ushort CPPROJ_TYPEFORMATLINEAR = 0;						// proj projection linaire des gr dali (default)
        public const ushort CPPROJ_TYPEFORMATUSERDEF = 1;						// proj table de translation 
        public const ushort CPPROJ_TYPEFORMATLAST = 2;							// /!!!!!\ si ajout d'un autre udef mettre a jour test sur !=0 dans fonction de traitmt des projdali

        /// <summary>
        /// Comparison operators held in CPCONDBASE.opnum, numbered 0 to 5.
        /// </summary>
        public const byte CPCOND_OPEQUAL = 0;
        public const byte CPCOND_OPDIFF = 1;
        public const byte CPCOND_OPSUP = 2;
        public const byte CPCOND_OPINF = 3;
        public const byte CPCOND_OPSUPEQ = 4;
        public const byte CPCOND_OPINFEQ = 5;

        public const ushort CPMONI_MODIFRAZ = 0xc0;

        public static bool ihmmode_Equ;

        /// <summary>
        /// Reads a configuration file into the static arrays cpflash, cpse and cpuce without
        /// parsing the items, using only the counts in the file-configuration block to size each
        /// read. Returns 0 on success, 1 if the info-block count is not 6, 7 or 8, and 2 to 7 when
        /// the info, structure, schedule, name, comment or user section is short or would overflow
        /// its array. Once ret is nonzero every later step is skipped. FileMode.Open throws for a
        /// missing file before the try is entered.
        /// </summary>
        public int fileTocparrays(string path)
        {
            int sizeread, i, j;
            int ret = 0;
            FileStream myFileStream = new FileStream(path, FileMode.Open, FileAccess.Read);

            try
            {
                // Consumes the 34-byte header (12 + 21 + 1 bytes, as fileFromcparrays writes it);
                // the bytes land at the start of cpflash only to be overwritten by the next read.
                sizeread = myFileStream.Read(cpflash, 0, 34);

                i = 0;

                // The file-configuration block is read to cpflash[0..63], the same position
                // cpdataarraysToclass parses it from.
                sizeread = myFileStream.Read(cpflash, i, 64);

                // Parsing it now supplies the block counts that size every read below.
                data.CPfileconf.from64bytesarray(cpflash, 0);
                i += 64;
                // Only 6, 7 or 8 info blocks are accepted; anything else returns 1 and leaves the
                // rest of the arrays untouched.
                if ((data.CPfileconf.cpinfoblocnb != 6) && (data.CPfileconf.cpinfoblocnb != 7) && (data.CPfileconf.cpinfoblocnb != 8))
                {
                    ret = 1;		// /!!!!!\ avant 3.0 erreur retournee
                }

                if (ret == 0)
                {
                    // Info blocks follow at offset 64; with 7 blocks that is 448 bytes, leaving i
                    // at 512 for the structure blocks.
                    sizeread = myFileStream.Read(cpflash, i, 64 * data.CPfileconf.cpinfoblocnb);
                    if (sizeread != 64 * data.CPfileconf.cpinfoblocnb)
                    {
                        ret = 2;
                    }
                    i += 64 * data.CPfileconf.cpinfoblocnb;		// /!!!!!\ info en bloc de 64 bytes (qq soit la version)
                }
                if (ret == 0)
                {
                    // Structure blocks follow the info blocks; the bound check keeps the read
                    // inside the 32768-byte cpflash and returns 3 otherwise.
                    if (i + 64 * data.CPfileconf.cpstructblocnb > cpflash.Length)
                    {
                        ret = 3;
                    }
                    else
                    {
                        sizeread = myFileStream.Read(cpflash, i, 64 * data.CPfileconf.cpstructblocnb);
                        if (sizeread != 64 * data.CPfileconf.cpstructblocnb)
                        {
                            ret = 3;
                        }
                    }
                }

                // j stays 0 when an earlier step failed, and each step below is then skipped by
                // its ret test.
                j = 0;
                if (ret == 0)
                {
                    j = data.CPfileconf.cpstructseblocnb;
                    // The schedule section is rounded up to a whole 64-byte block: 1000 bytes
                    // becomes (1000 & 0xFFC0) + 64 = 1024, while 1024 stays 1024 because its low
                    // six bits are already 0.
                    if ((j & 0x3F) != 0)
                    {
                        j = (j & 0xFFC0) + 64;	// nb struct bocs structse /!!!!!\ 4+config
                    }
                    sizeread = myFileStream.Read(cpse, 0, j);
                    if (sizeread != j)
                    {
                        ret = 4;
                    }
                }
                if (ret == 0)
                {
                    // Names start right after the rounded schedule section.
                    i = j;
                    j = data.CPfileconf.cpstructsenblocnb;
                    // The name count is rounded up to a multiple of 4 so the section is a whole
                    // number of 64-byte blocks: 138 names become 140 and are read as 140 × 16 =
                    // 2240 bytes.
                    if ((j & 0x03) != 0)
                    {
                        j = (j & 0xFFFC) + 4;	// nb struct bocs structse /!!!!!\ 4+config
                    }
                    j = j * CPNAME_OCCUPANCY;	// nb struct bocs structsen /!!!!!\ 16 au lieu de 11
                    if (i + j > cpse.Length)
                    {
                        ret = 5;
                    }
                    else
                    {
                        sizeread = myFileStream.Read(cpse, i, j);
                        if (sizeread != j)
                        {
                            ret = 5;
                        }
                    }
                }
                if (ret == 0)
                {
                    // Comments start after the name section, which the rounding above leaves on a
                    // 64-byte boundary.
                    i += j;
                    j = data.CPfileconf.cpstructsecblocnb;
                    // The comment count is rounded up to even so the section is whole 64-byte
                    // blocks: 139 comments become 140, that is 4480 bytes.
                    if ((j & 0x01) != 0)
                    {
                        j = (j & 0xFFFE) + 2;	// nb struct bocs structse /!!!!!\ 4+config
                    }
                    j = j * CPCOMMENT_SIZE;	// nb struct bocs structsen /!!!!!\ 32*nb
                    if (i + j > cpse.Length)
                    {
                        ret = 6;
                    }
                    else
                    {
                        sizeread = myFileStream.Read(cpse, i, j);
                        if (sizeread != j)
                        {
                            ret = 6;
                        }
                    }
                }
                if (ret == 0)
                {
                    // The user section goes to the start of cpuce; since cpuce is 64 bytes, any
                    // block count above 1 returns 7.
                    j = (data.CPfileconf.cpstructuceblocnb * 64);
                    if (j > cpuce.Length)
                    {
                        ret = 7;
                    }
                    else
                    {
                        sizeread = myFileStream.Read(cpuce, 0, j);
                        if (sizeread != j)
                        {
                            ret = 7;
                        }
                    }
                }

                // Close here and Dispose in the finally both release the stream; the finally also
                // covers exceptions from Read, which reach the caller.
                myFileStream.Close();
            }
            finally
            {
                if (myFileStream != null)
                    ((IDisposable)myFileStream).Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Writes the file that fileTocparrays reads: the 34-byte header from Wincpfileheader, then
        /// the file-configuration, info and structure blocks of cpflash, the schedule, name and
        /// comment sections of cpse, and cpuce. Section sizes come from data.CPfileconf with the
        /// same rounding as the reader, so cpdataarraysFromclass must have refreshed both the
        /// counts and the arrays first. Exceptions are logged to the console and rethrown;
        /// otherwise the method returns 0.
        /// </summary>
        public int fileFromcparrays(string path)
        {
            int size;
            int i;

            // Create truncates, so a shorter new configuration leaves no old tail bytes after the
            // written data.
            FileStream myFileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

            try
            {
                try
                {
                    // Header fields are static arrays filled by the Wincpfileheader constructor,
                    // which runs when the static wincpfileheader instance is created with the
                    // class.
                    myFileStream.Write(Wincpfileheader.wincpversion, 0, 12);
                    myFileStream.Write(Wincpfileheader.pilotetype, 0, 21);

                    // One checksum byte completes the 34-byte header.
                    myFileStream.WriteByte(Wincpfileheader.checksum);

                    i = 0;
                    // The file-configuration block comes from cpflash[0..63], where
                    // cpdataarraysFromclass serialized it.
                    myFileStream.Write(cpflash, i, 64);
                    i += 64;

                    myFileStream.Write(cpflash, i, 64 * data.CPfileconf.cpinfoblocnb);		// /!!!!!\ info en bloc de 64 bytes (qq soit la version)
                    i += 64 * data.CPfileconf.cpinfoblocnb;

                    // Structure blocks follow the info blocks; i is not advanced afterwards
                    // because the next writes come from cpse with their own offsets.
                    myFileStream.Write(cpflash, i, 64 * data.CPfileconf.cpstructblocnb);

                    size = data.CPfileconf.cpstructseblocnb;
                    // Same rounding as the reader: the schedule section is padded to a multiple of
                    // 64 bytes with whatever cpse holds there, which cpdataarraysFromclass zeroed
                    // before filling.
                    if ((size & 0x3F) != 0)
                    {
                        size = (size & 0xFFC0) + 64;	// nb struct bocs structse /!!!!!\ 4+config
                    }
                    myFileStream.Write(cpse, 0, size);
                    i = size;

                    size = data.CPfileconf.cpstructsenblocnb;
                    // Name count rounded up to a multiple of 4, so the comment section starts
                    // where fileTocparrays and cpdataarraysToclass look for it.
                    if ((size & 0x03) != 0)
                    {
                        size = (size & 0xFFFC) + 4;
                    }
                    size = size * CPNAME_OCCUPANCY;	// /!!!!!\ 4+config
                    myFileStream.Write(cpse, i, size);
                    i += size;

                    size = data.CPfileconf.cpstructsecblocnb;
                    // Comment count rounded up to even, matching the reader, so the section is
                    // whole 64-byte blocks.
                    if ((size & 0x01) != 0)
                    {
                        size = (size & 0xFFFE) + 2;	// nb struct bocs structse /!!!!!\ 4+config
                    }
                    size = size * CPCOMMENT_SIZE;
                    myFileStream.Write(cpse, i, size);
                    i += size;

                    // The user block comes from the start of cpuce; with the count of 1 that
                    // cpdataarraysFromclass sets, it is all 64 bytes.
                    size = data.CPfileconf.cpstructuceblocnb * 64;
                    myFileStream.Write(cpuce, 0, size);

                }
                catch (Exception e)
                {
                    // throw; rethrows the same exception after logging, so callers still see the
                    // failure and the finally still disposes the stream.
                    Console.WriteLine("Ecriture Fichier / " + e.ToString());
                    throw;
                }
                // Flush is reached only when every write succeeded.
                myFileStream.Flush();
            }
            finally
            {
                if (myFileStream != null)
                    ((IDisposable)myFileStream).Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Fonction permettant d'initialiser les classes avec les donnees du fichier de config
        /// </summary>
        /// <returns>2 if file is not compatible</returns>
        public byte cpdataarraysToclass()
        {
            // Parses cpflash and cpse, as filled by fileTocparrays, into data, data_se, data_sen
            // and data_sec. Before touching any item array it checks the info-block count, every
            // item count against its capacity, and the total sizes against cpflash and cpse,
            // returning 2 on the first failure. CPfileconf and CPinfodata are overwritten before
            // those checks, and a 2 from the later per-section count checks can also leave the
            // sections before it updated. Returns 0 once everything has been parsed.
            int i, j;
            int offset = 0;

            // builds the structure from the data bytes
            // building info file
            data.CPfileconf.from64bytesarray(cpflash, offset);
            // Info blocks follow the 64-byte file-configuration block at offset 64, one 64-byte
            // block per four info items.
            offset += 64;
            if ((data.CPfileconf.cpinfoblocnb != 6) && (data.CPfileconf.cpinfoblocnb != 7) && (data.CPfileconf.cpinfoblocnb != 8))
            {
                return 2;
            }
            for (i = 0; i < data.CPfileconf.cpinfoblocnb; i++)
            {
                // from64bytesarray with block number i fills the four CPInfoItem entries of that
                // block.
                data.CPinfodata.from64bytesarray(cpflash, offset, i);
                offset += 64;
            }

            // With fewer than 26 info items the file has no daliscene entry (the 26th) nor
            // daliscenepos (the 25th); their blocks were not read, so the counts are zeroed rather
            // than left from an earlier load.
            if (data.CPfileconf.cpinfoitemnb < 26)
            {
                // Dali DMX
                data.CPinfodata.daliscenepos.nb = 0;
                data.CPinfodata.daliscene.nb = 0;
            }
            // Files with fewer than 8 info blocks do not carry the ambcw item either.
            if (data.CPfileconf.cpinfoblocnb < 8)
            {
                // Block 7 is not read in that case, so without this the ambcw count would keep
                // whatever CPinfodata held before.
                data.CPinfodata.ambcw.nb = 0;
            }

            // nombres d'elements limites a la taille des tableaux
            if ((data.CPinfodata.projtype.nb > CPPROJ_TYPE_NB) ||
                (data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb > CPPROJ_COLOR_NB) ||
                (data.CPinfodata.amb.nb > CPAMB_NB) ||
                (data.CPinfodata.amblist4.nb > CPAMB_LIST_NB) ||
                (data.CPinfodata.scndyn.nb > CPSCNDYN_NB) ||
                (data.CPinfodata.cond.nb > CPCOND_NB) ||
                (data.CPinfodata.condlist4.nb > CPCOND_LIST_NB) ||
                (data.CPinfodata.screenline.nb > CPSCREEN_LN_NB) ||
                (data.CPinfodata.ambcw.nb > CPAMBCW_NB) ||
                (data.CPinfodata.calday.nb > CPCAL_DAY_NB) ||
                (data.CPinfodata.calweek.nb > CPCAL_WEEK_NB) ||
                (data.CPinfodata.calmonth.nb > CPCAL_MONTH_NB) ||
                (data.CPinfodata.calyear.nb > CPCAL_YEAR_NB) ||
                (data.CPinfodata.planproj.nb > CPPLAN_PROJ_NB) ||
                (data.CPinfodata.daliscene.nb > CPDALISCENE_NB))
            {
                // Any count above its capacity stops the load here, before any item array is
                // indexed. projtype is capped at 16, and the product with projcolor16.nb at 2048
                // color records.
                return 2;
            }

            // taille de la zone flash
            int flashsize = 64 * (1 + data.CPfileconf.cpinfoblocnb + 5 + 2 + 7 + 7 + 3)
                + 4 * data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb
                + 64 * data.CPinfodata.amb.nb
                + 16 * data.CPinfodata.amblist4.nb
                + 128 * data.CPinfodata.scndyn.nb
                + 64 * data.CPinfodata.cond.nb
                + 16 * data.CPinfodata.condlist4.nb
                + 64 * data.CPinfodata.screenline.nb
                + 16 * data.CPinfodata.ambcw.nb;
            // flashsize is the byte length the reads below walk through: 64 for the file
            // configuration, 64 per info block, 24 fixed blocks (5 DALI, 2 balun, 7 DMX group, 7
            // DMX channel, 3 sensor and projset), then each item array at its record size. With 7
            // info blocks, 8 types of 16 colors and 10 ambiances that is 64 × 32 + 4 × 128 + 640 =
            // 3200 bytes before the other items.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                // The second DALI line adds its 5 group blocks and 2 balun blocks, read further
                // down.
                flashsize += 64 * 7;
            }
            // Rejects a file whose items would run past the 32768-byte cpflash.
            if (flashsize > cpflash.Length)
            {
                return 2;
            }

            // taille des zones descriptifs et commentaires
            int itemnb = 242 + data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb
                + data.CPinfodata.amb.nb + data.CPinfodata.amblist4.nb + data.CPinfodata.scndyn.nb
                + data.CPinfodata.cond.nb + data.CPinfodata.condlist4.nb
                + data.CPinfodata.calday.nb + data.CPinfodata.calweek.nb + data.CPinfodata.calmonth.nb
                + data.CPinfodata.daliscene.nb + data.CPinfodata.ambcw.nb;
            // itemnb counts name slots: 242 fixed ones (16 + 16 DALI, 90 + 16 DMX, 32 + 8 sensors,
            // 32 projections, 32 projection types) plus one per variable item. The second DALI
            // line adds 32 more, or without DALI2 the file's daligrtp2 and dalibal2 counts give
            // the slots skipped over below.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                itemnb += 32;
            }
            else
            {
                itemnb += data.CPinfodata.daligrtp2.nb + data.CPinfodata.dalibal2.nb;
            }
            // senoffset is where names start in cpse: the schedule byte count rounded up to 64, as
            // in fileTocparrays.
            int senoffset = data.CPfileconf.cpstructseblocnb;
            if ((senoffset & 0x3F) != 0)
            {
                senoffset = (senoffset & 0xFFC0) + 64;
            }
            // secoffset is where comments start; rounding the name section up to 64 bytes here
            // gives the same boundary as rounding the name count up to a multiple of 4, since 4
            // names are 64 bytes.
            int secoffset = senoffset + data.CPfileconf.cpstructsenblocnb * CPNAME_OCCUPANCY;
            if ((secoffset & 0x3F) != 0)
            {
                secoffset = (secoffset & 0xFFC0) + 64;
            }
            // Comments need itemnb + 1 slots because the project comment comes first; either
            // section running past the 229376-byte cpse returns 2.
            if ((senoffset + itemnb * CPNAME_OCCUPANCY > cpse.Length) ||
                (secoffset + (itemnb + 1) * CPCOMMENT_SIZE > cpse.Length))
            {
                return 2;
            }

            // gr dali        
            if (data.CPinfodata.daligrtp.nb != 1) { return 2; }
            // Each fixed section must be present exactly once. DALI group data takes 5 blocks:
            // block 0 the 16 groups and blocks 1 to 4 four types each.
            for (i = 0; i < 5; i++)
            {
                data.CPdaligrtp.from64bytesarray(cpflash, offset, i);
                offset += 64;
            }
            // balun allocations
            if (data.CPinfodata.dalibal.nb != 1) { return 2; }
            // Two blocks hold the 64 ballast masks, 32 per block.
            for (i = 0; i < 2; i++)
            {
                data.CPdalibal.from64bytesarray(cpflash, offset, i);
                offset += 64;
            }
            // dmx gr 
            if (data.CPinfodata.dmxgrtp.nb != 1) { return 2; }
            // DMX groups and types take 7 blocks: three for the 90 groups and four for the 16
            // types.
            for (i = 0; i < 7; i++)
            {
                data.CPdmxgrtp.from64bytesarray(cpflash, offset, i);
                offset += 64;
            }
            // dmx channels
            if (data.CPinfodata.dmxchannel.nb != 1) { return 2; }
            // 216 channels at 2 bytes need 7 blocks, the last one only partly used.
            for (i = 0; i < 7; i++)
            {
                data.CPdmxchannel.from64bytesarray(cpflash, offset, i);
                offset += 64;
            }
            // The sensor, DALI sensor and projset sections are one block each.
            if (data.CPinfodata.capt32.nb != 1) { return 2; }
            data.CPcaptarray.from64bytesarray(cpflash, offset);
            offset += 64;
            if (data.CPinfodata.dalicapt8.nb != 1) { return 2; }
            data.CPdalicaptarray.from64bytesarray(cpflash, offset);
            offset += 64;
            if (data.CPinfodata.projset.nb != 1) { return 2; }
            data.CPprojset.from64bytesarray(cpflash, offset);
            offset += 64;
            // Colors are 4-byte records packed back to back, projcolor16.nb per projection type,
            // so offset leaves block alignment unless the total is a multiple of 16; 8 types of 16
            // colors take 512 bytes.
            for (i = 0; i < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; i++)
            {
                // Passing 0 as the record number means offset alone locates each record.
                data.CPprojcolor[i].from4bytesarray(cpflash, offset, 0);
                offset += 4;
            }
            for (i = 0; i < data.CPinfodata.amb.nb; i++)
            {
                data.CPamb[i].from64bytesarray(cpflash, offset);
                offset += 64;
            }
            // Ambiance lists are 16 bytes each and packed, four to a 64-byte block.
            for (i = 0; i < data.CPinfodata.amblist4.nb; i++)
            {
                data.CPamblist[i].from16bytesarray(cpflash, offset, 0);
                offset += 16;
            }
            // Each scenario takes 128 bytes, that is two blocks.
            for (i = 0; i < data.CPinfodata.scndyn.nb; i++)
            {
                data.CPscndyn[i].from128bytesarray(cpflash, offset);
                offset += 128;
            }
            for (i = 0; i < data.CPinfodata.cond.nb; i++)
            {
                data.CPcond[i].from64bytesarray(cpflash, offset);
                offset += 64;
            }
            for (i = 0; i < data.CPinfodata.condlist4.nb; i++)
            {
                data.CPcondlist[i].from16bytesarray(cpflash, offset, 0);
                offset += 16;
            }

            // The second DALI line follows the condition lists only when cpmode has the DALI2 bit,
            // the same test that added its size to flashsize above.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {

                // gr dali        
                for (i = 0; i < 5; i++)
                {
                    data.CPdaligrtp2.from64bytesarray(cpflash, offset, i);
                    offset += 64;
                }
                // balun allocations
                if (data.CPinfodata.dalibal.nb != 1) { return 2; }
                for (i = 0; i < 2; i++)
                {
                    data.CPdalibal2.from64bytesarray(cpflash, offset, i);
                    offset += 64;
                }

            }

            // Screen lines and then ambcw records close the structure area, in the order
            // cpdataarraysFromclass writes them.
            for (i = 0; i < data.CPinfodata.screenline.nb; i++)
            {
                data.CPscreenline[i].from64bytesarray(cpflash, offset);
                offset += 64;
            }
            // 3.0
            for (i = 0; i < data.CPinfodata.ambcw.nb; i++)
            {
                data.CPambcw[i].from16bytesarray(cpflash, offset);
                offset += 16;
            }

            // Schedule data in cpse starts at 0 and is packed with no rounding between item types.
            offset = 0;
            // blocks passes automatiquement cycliquement	
            for (i = 0; i < data.CPinfodata.projtype.nb; i++)
            {
                data_se.projtype[i].from16bytesarray(cpse, offset);
                offset += 16;
            }
            for (i = 0; i < data.CPinfodata.calday.nb; i++)
            {
                data_se.calday[i].from240bytesarray(cpse, offset);
                offset += 240;	// 60 steps * 4 bytes
            }
            for (i = 0; i < data.CPinfodata.calweek.nb; i++)
            {
                data_se.calweek[i].from8bytesarray(cpse, offset);
                offset += 8;
            }
            for (i = 0; i < data.CPinfodata.calmonth.nb; i++)
            {
                data_se.calmonth[i].from28bytesarray(cpse, offset);
                offset += 28;
            }
            for (i = 0; i < data.CPinfodata.calyear.nb; i++)
            {
                data_se.calyear[i].from384bytesarray(cpse, offset);
                offset += 384;
            }

            // The user-run record is always present, 438 bytes long (see CPUSERRUN_SE).
            data_se.userrun.from438bytesarray(cpse, offset);
            offset += 438;

            // Plan entries are 5 bytes each, so later records need not start on an even byte.
            for (i = 0; i < data.CPinfodata.planproj.nb; i++)
            {
                data_se.planproj[i].from5bytesarray(cpse, offset);
                offset += 5;
            }

            // All 28 clock-change date records are read whatever the counts say, 8 bytes each and
            // 224 in all. Calling from8bytesarray on the array element updates the stored struct,
            // not a copy.
            for (i = 0; i < CP_CHGTHIVETE_NB; i++)
            {
                data_se.chgthivete.date[i].from8bytesarray(cpse, offset);
                offset += 8;
            }

            // The 512-byte position table is present only when daliscenepos.nb is nonzero, which
            // the info-item check above forces to 0 for files with fewer than 26 items.
            if (data.CPinfodata.daliscenepos.nb != 0)
            {
                data_se.dalisceneplan.from512bytesarray(cpse, offset);
                offset += 512;
            }
            for (i = 0; i < data.CPinfodata.daliscene.nb; i++)
            {
                data_se.daliscene[i].from64bytesarray(cpse, offset);
                offset += 64;
            }

            // Recomputes the name-section start the same way as senoffset; j keeps this value for
            // the comment offset further down.
            j = data.CPfileconf.cpstructseblocnb;
            if ((j & 0x3F) != 0)
            {
                j = (j & 0xFFC0) + 64;	// nb struct bocs structse /!!!!!\ 4+config
            }
            offset = j;

            // blocks passes automatiquement cycliquement	
            for (i = 0; i < CPDALI_GR_NB; i++)
            {
                // Only the first 11 bytes of each 16-byte slot are copied; offset steps over the
                // other 5, and CPNAME.reserved is left as it was.
                Buffer.BlockCopy(cpse, offset, data_sen.dali_gr[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPDALI_TYPE_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.dali_grtype[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPDMX_GR_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.dmx_gr[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPDMX_TYPE_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.dmx_grtype[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPCAPT_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.capt[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPDALI_CAPT_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.dalicapt[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }

            // 32 projections
            for (i = 0; i < CPPROJ_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.proj[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
            {
                // cest les projsets mais le contenu peut être 8 ou 16
                Buffer.BlockCopy(cpse, offset, data_sen.projtype[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            // Color names use the same projcolor16.nb × projtype.nb count as the color records.
            for (i = 0; i < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.projcolor[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.amb.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.amb[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.amblist4.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.amblist[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.scndyn.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.scndyn[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.cond.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.cond[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.condlist4.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.condlist[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }

            // With DALI2 the second line's 16 group and 16 type names sit here; without it the
            // file's own daligrtp2 and dalibal2 counts give how many slots to step over, so later
            // names stay aligned.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                {
                    // dali 2
                    // gr dali        
                    for (i = 0; i < CPDALI_GR_NB; i++)
                    {
                        Buffer.BlockCopy(cpse, offset, data_sen.dali_gr2[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                        offset += CPNAME_OCCUPANCY;
                    }
                    for (i = 0; i < CPDALI_TYPE_NB; i++)
                    {
                        Buffer.BlockCopy(cpse, offset, data_sen.dali_grtype2[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                        offset += CPNAME_OCCUPANCY;
                    }
                }
            }
            else
            {
                for (i = 0; i < data.CPinfodata.daligrtp2.nb; i++)
                {
                    offset += CPNAME_OCCUPANCY;
                }
                for (i = 0; i < data.CPinfodata.dalibal2.nb; i++)
                {
                    offset += CPNAME_OCCUPANCY;
                }
            }


            // blocks passes automatiquement cycliquement	
            // 	1 day name , 4 dates names
            for (i = 0; i < data.CPinfodata.calday.nb; i++)
            {
                // Calendar names cover day, week and month types only; year records have no name
                // or comment slots.
                Buffer.BlockCopy(cpse, offset, data_sen.calday[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.calweek.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.calweek[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            for (i = 0; i < data.CPinfodata.calmonth.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.calmonth[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            // DALI scene names and then ambcw names come last, matching the write order.
            for (i = 0; i < data.CPinfodata.daliscene.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.daliscene[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11
                offset += CPNAME_OCCUPANCY;
            }
            // 3.0
            for (i = 0; i < data.CPinfodata.ambcw.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sen.ambcw[i].name, 0, CPNAME_SIZE);	// 16 bytes au lieu de 11	
                offset += CPNAME_OCCUPANCY;
            }


            // offsets des descriptifs
            j += data.CPfileconf.cpstructsenblocnb * CPNAME_OCCUPANCY;			// /!!!!!\ 16 au lieu de 11
            // j is the name-section start; adding the name section and rounding up to 64 gives the
            // comment start, the same value as secoffset checked earlier.
            if ((j & 0x3F) != 0)
            {
                j = (j & 0xFFC0) + 64;
            }
            offset = j;

            // The project comment is slot 0 of the comment section, before any item comments.
            Buffer.BlockCopy(cpse, offset, data_sec.project.comment, 0, CPCOMMENT_SIZE);
            offset += CPCOMMENT_SIZE;
            // 16 dali gr, 16 dali grtypes
            for (i = 0; i < CPDALI_GR_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.dali_gr[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < CPDALI_TYPE_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.dali_grtype[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            // 90 dmx gr, 16 dmx grtypes
            for (i = 0; i < CPDMX_GR_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.dmx_gr[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < CPDMX_TYPE_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.dmx_grtype[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            // 32 capts, 8 daliCapts
            for (i = 0; i < CPCAPT_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.capt[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < CPDALI_CAPT_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.dalicapt[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            // 32 projs, 32 projtypes, 32*16 acesscolors
            for (i = 0; i < CPPROJ_NB; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.proj[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            // All 32 projection-type comments are read regardless of projtype.nb, like the names.
            for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.projtype[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.projcolor[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.amb.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.amb[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.amblist4.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.amblist[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.scndyn.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.scndyn[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.cond.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.cond[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.condlist4.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.condlist[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }

            // Same choice as for the names: the second DALI line's comments, or skipped slots
            // counted from the file's daligrtp2 and dalibal2 entries.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                {
                    // dali 2
                    // 16 dali gr, 16 dali grtypes
                    for (i = 0; i < CPDALI_GR_NB; i++)
                    {
                        Buffer.BlockCopy(cpse, offset, data_sec.dali_gr2[i].comment, 0, CPCOMMENT_SIZE);
                        offset += CPCOMMENT_SIZE;
                    }
                    for (i = 0; i < CPDALI_TYPE_NB; i++)
                    {
                        Buffer.BlockCopy(cpse, offset, data_sec.dali_grtype2[i].comment, 0, CPCOMMENT_SIZE);
                        offset += CPCOMMENT_SIZE;
                    }
                }
            }
            else
            {
                for (i = 0; i < data.CPinfodata.daligrtp2.nb; i++)
                {
                    offset += CPCOMMENT_SIZE;
                }
                for (i = 0; i < data.CPinfodata.dalibal2.nb; i++)
                {
                    offset += CPCOMMENT_SIZE;
                }
            }


            for (i = 0; i < data.CPinfodata.calday.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.calday[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.calweek.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.calweek[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.calmonth.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.calmonth[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            for (i = 0; i < data.CPinfodata.daliscene.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.daliscene[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }
            // 3.0
            for (i = 0; i < data.CPinfodata.ambcw.nb; i++)
            {
                Buffer.BlockCopy(cpse, offset, data_sec.ambcw[i].comment, 0, CPCOMMENT_SIZE);
                offset += CPCOMMENT_SIZE;
            }

            // Reached only after every section has been parsed.
            return 0;
        }

        /// <summary>
        /// Builds a byte array of the CP configuration from the classes defining it
        /// </summary>
        /// <returns>0</returns>
        public byte cpdataarraysFromclass()
        {
            // Rebuilds cpflash, cpse and cpuce from the in-memory objects and recomputes
            // CPfileconf and every CPinfodata offset so that the layout matches the counts. The
            // item counts (.nb) in CPinfodata must already be set by the caller; this method
            // forces daligrtp2.nb and dalibal2.nb to 1 and cpmode to include DALI2, so the second
            // DALI line is always laid out and written. Call fileFromcparrays afterwards to store
            // the result.
            int i, j;
            int offsetdesc;

            // builds the structure from the data bytes
            data.CPinfodata.daligrtp2.nb = 1;		// cpmode a toujours DALI2: la ligne 2 est toujours ecrite
            data.CPinfodata.dalibal2.nb = 1;
            // Seven info blocks hold 28 items; the eighth block is added only when there are ambcw
            // records, so cpinfoitemnb stays four times cpinfoblocnb (28 or 32).
            data.CPfileconf.cpinfoblocnb = 7;		// /!!!!!\ 17 plus tard
            data.CPfileconf.cpinfoitemnb = 28;		// 24 avec G5 et G4   sc dyn au lieu de prog musique     et 25/26 plus tard
            if (data.CPinfodata.ambcw.nb != 0)
            {
                data.CPfileconf.cpinfoblocnb = 8;
                data.CPfileconf.cpinfoitemnb = 32;
            }

            // cpstructblocnb counts 64-byte structure blocks. The first 24 are the fixed sections
            // in write order: 5 DALI group and type blocks, 2 balun blocks, 7 DMX group and type
            // blocks, 7 DMX channel blocks, then the sensor, DALI sensor and projset blocks.
            data.CPfileconf.cpstructblocnb = 0;
            data.CPfileconf.cpstructblocnb += 5;		// gr dali et types en 5 blocs
            data.CPfileconf.cpstructblocnb += 2;		// 2 blocs pour le balun
            data.CPfileconf.cpstructblocnb += 7;		// 7xprogname
            data.CPfileconf.cpstructblocnb += 7;		// 7xvalname
            data.CPfileconf.cpstructblocnb++;			// condcapt* + cond masks
            data.CPfileconf.cpstructblocnb++;			// id capt R sur 2 bytes
            data.CPfileconf.cpstructblocnb++;			// id DALI capt R sur 2 bytes
            // Colors are 4 bytes each, so projcolor16.nb colors per type take projcolor16.nb / 16
            // blocks per type: 16 colors × 8 types gives 8 blocks.
            data.CPfileconf.cpstructblocnb += (ushort)((data.CPinfodata.projcolor16.nb >> 4) * data.CPinfodata.projtype.nb);
            data.CPfileconf.cpstructblocnb += data.CPinfodata.amb.nb;		// 48bytes
            // Four 16-byte lists fill one block, rounded up, so 5 ambiance lists give 2 blocks. The
            // condition lists and ambcw records further down are rounded the same way.
            data.CPfileconf.cpstructblocnb += (ushort)((data.CPinfodata.amblist4.nb + 3) >> 2);		// 16 bytes
            // Each scenario record is 128 bytes, two blocks; ambiances and conditions take one
            // 64-byte block each.
            data.CPfileconf.cpstructblocnb += (ushort)(2 * data.CPinfodata.scndyn.nb);		// 64 bytes
            data.CPfileconf.cpstructblocnb += data.CPinfodata.cond.nb;					// 48bytes
            data.CPfileconf.cpstructblocnb += (ushort)((data.CPinfodata.condlist4.nb + 3) >> 2);		// 16 bytes
            data.CPfileconf.cpstructblocnb += data.CPinfodata.screenline.nb;			// capt texts
            if (data.CPinfodata.daligrtp2.nb == 1) { data.CPfileconf.cpstructblocnb += 5; }		// gr dali gr 2 types en 5 blocs
            if (data.CPinfodata.dalibal2.nb == 1) { data.CPfileconf.cpstructblocnb += 2; }		// 2 blocs pour le balun 2

            // ambcw records are 16 bytes, four per block, rounded up like the lists: 5 records
            // give 2 blocks.
            data.CPfileconf.cpstructblocnb += (ushort)((data.CPinfodata.ambcw.nb + 3) >> 2);					// 64 bytes


            // cpstructseblocnb holds a byte count: 16 per projection type, 240 per day type, 8 per
            // week, 28 per month, 384 per year, the 438-byte user run, 5 per plan entry and 224
            // for the 28 clock-change dates.
            data.CPfileconf.cpstructseblocnb = 0;
            data.CPfileconf.cpstructseblocnb += (ushort)(16 * data.CPinfodata.projtype.nb);
            data.CPfileconf.cpstructseblocnb += (ushort)(240 * data.CPinfodata.calday.nb);
            data.CPfileconf.cpstructseblocnb += (ushort)(8 * data.CPinfodata.calweek.nb);
            data.CPfileconf.cpstructseblocnb += (ushort)(28 * data.CPinfodata.calmonth.nb);
            data.CPfileconf.cpstructseblocnb += (ushort)(384 * data.CPinfodata.calyear.nb);
            data.CPfileconf.cpstructseblocnb += 438;
            data.CPfileconf.cpstructseblocnb += (ushort)(5 * data.CPinfodata.planproj.nb);
            data.CPfileconf.cpstructseblocnb += 224;	// 28 dates * 8 bytes
            // DALI scene data is counted only when there are scenes: the 512-byte position table
            // plus 64 bytes per scene.
            if (data.CPinfodata.daliscene.nb != 0)
            {
                data.CPfileconf.cpstructseblocnb += 512;	// (pour 64 caracteres descriptif sans save des positions ecran)                
                data.CPfileconf.cpstructseblocnb += (ushort)(64 * data.CPinfodata.daliscene.nb);	// /!!!!!\ si pas de svg des pos (64bytes mais il faut avoir la mm structure)
            }
            if (data.CPinfodata.daliscene2.nb != 0)
            {
                data.CPfileconf.cpstructseblocnb += (ushort)(64 * data.CPinfodata.daliscene.nb);	// scene dali INTERNES sil ny en a ps pas de besoin davoir d'espace (cf ancienne version)                
            }
            // The name count starts with 242 fixed slots: 32 DALI (16 groups + 16 types), 106 DMX,
            // 32 sensors, 8 DALI sensors and 64 projections and projection types.
            // cpdataarraysToclass uses the same 242 when it checks the name-section size.
            data.CPfileconf.cpstructsenblocnb = 0;				// 2* 32 projs + projtypes
            data.CPfileconf.cpstructsenblocnb += 32;
            data.CPfileconf.cpstructsenblocnb += 106;       // 90+16
            data.CPfileconf.cpstructsenblocnb += 32;	// 32capt + dalicapt
            data.CPfileconf.cpstructsenblocnb += 8;
            data.CPfileconf.cpstructsenblocnb += 64;	// 64proj
            data.CPfileconf.cpstructsenblocnb += (ushort)(data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb);
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.amb.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.amblist4.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.scndyn.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.cond.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.condlist4.nb;
            if (data.CPinfodata.daligrtp2.nb == 1) { data.CPfileconf.cpstructsenblocnb += 32; }	// gr dali gr 2 types
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.calday.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.calweek.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.calmonth.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.daliscene.nb;
            data.CPfileconf.cpstructsenblocnb += data.CPinfodata.ambcw.nb;					// 16 bytes


            // The comment count starts at 1 for the project comment and then follows the same
            // slots as the names, giving a fixed base of 243.
            data.CPfileconf.cpstructsecblocnb = 1;
            data.CPfileconf.cpstructsecblocnb += 32;// 32 bytes par descriptif
            data.CPfileconf.cpstructsecblocnb += 106;       // 90+16
            data.CPfileconf.cpstructsecblocnb += 32;	// 32capt + dalicapt
            data.CPfileconf.cpstructsecblocnb += 8;
            data.CPfileconf.cpstructsecblocnb += 64;	// 64proj
            data.CPfileconf.cpstructsecblocnb += (ushort)(data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb);
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.amb.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.amblist4.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.scndyn.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.cond.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.condlist4.nb;
            if (data.CPinfodata.daligrtp2.nb == 1) { data.CPfileconf.cpstructsecblocnb += 32; }	// gr dali gr 2 types
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.calday.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.calweek.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.calmonth.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.daliscene.nb;
            data.CPfileconf.cpstructsecblocnb += data.CPinfodata.ambcw.nb;					// 16 bytes


            // The user section is one 64-byte block, the size of cpuce.
            data.CPfileconf.cpstructuceblocnb = 1;		// /!!!!!\ 1 bloc de 64bytes au lieu de 2*32
            data.CPfileconf.cpstructdaliblocnb = 0;	// not used ...
            data.CPfileconf.cpstructdmxblocnb = 0;	// not used ...

            // cpmode is a bit set; including CPMODE_DALI2 makes the writes below, and any later
            // cpdataarraysToclass, lay out the second DALI line.
            data.CPfileconf.cpmode = ControllerConfig.CPMODE_DALI | ControllerConfig.CPMODE_DMX | ControllerConfig.CPMODE_DETECT | ControllerConfig.CPMODE_DALI2;	// modes possibles au lieu d'une valeur unique
            data.CPfileconf.softversionused = 0;
            for (j = 0; j < 8; j++)
            {
                data.CPfileconf.reserved[j] = 0;
            }

            // The .offset fields count 64-byte blocks from the first structure block: DALI groups
            // at 0, balun at 5, DMX groups at 7, DMX channels at 14, sensors at 21, DALI sensors
            // at 22, projset at 23, colors at 24. offsetSE counts bytes into the schedule section,
            // offsetSEN and offsetSEC count name and comment slots. Most offsets are chained as
            // the previous item's offset plus its size.
            data.CPinfodata.daligrtp.offset = 0;
            data.CPinfodata.daligrtp.offsetSE = 0;
            data.CPinfodata.daligrtp.offsetSEN = 0;
            // Comment slot 0 holds the project comment, so DALI group comments start at slot 1.
            data.CPinfodata.daligrtp.offsetSEC = 1;
            data.CPinfodata.daligrtp.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.dalibal.offset = 5;
            data.CPinfodata.dalibal.offsetSE = 0;
            data.CPinfodata.dalibal.offsetSEN = 0;
            data.CPinfodata.dalibal.offsetSEC = 0;
            data.CPinfodata.dalibal.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.dmxgrtp.offset = (ushort)(data.CPinfodata.dalibal.offset + 2);
            data.CPinfodata.dmxgrtp.offsetSE = 0;
            // DMX names and comments come after the 32 DALI group and type slots.
            data.CPinfodata.dmxgrtp.offsetSEN = (ushort)(data.CPinfodata.daligrtp.offsetSEN + 32);
            data.CPinfodata.dmxgrtp.offsetSEC = (ushort)(data.CPinfodata.daligrtp.offsetSEC + 32);
            data.CPinfodata.dmxgrtp.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.dmxchannel.offset = (ushort)(data.CPinfodata.dmxgrtp.offset + 7);
            data.CPinfodata.dmxchannel.offsetSE = 0;
            data.CPinfodata.dmxchannel.offsetSEN = 0;
            data.CPinfodata.dmxchannel.offsetSEC = 0;
            data.CPinfodata.dmxchannel.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.capt32.offset = (ushort)(data.CPinfodata.dmxchannel.offset + 7);
            data.CPinfodata.capt32.offsetSE = 0;
            data.CPinfodata.capt32.offsetSEN = (ushort)(data.CPinfodata.dmxchannel.offsetSEN + CPNAME_OCCUPANCY + 90);
            data.CPinfodata.capt32.offsetSEC = (ushort)(data.CPinfodata.dmxchannel.offsetSEC + 16 + 90);
            data.CPinfodata.capt32.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.dalicapt8.offset = (ushort)(data.CPinfodata.capt32.offset + 1);
            data.CPinfodata.dalicapt8.offsetSE = 0;
            data.CPinfodata.dalicapt8.offsetSEN = (ushort)(data.CPinfodata.capt32.offsetSEN + 32);
            data.CPinfodata.dalicapt8.offsetSEC = (ushort)(data.CPinfodata.capt32.offsetSEC + 32);
            data.CPinfodata.dalicapt8.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.projset.offset = (ushort)(data.CPinfodata.dalicapt8.offset + 1);
            data.CPinfodata.projset.offsetSE = 0;
            data.CPinfodata.projset.offsetSEN = (ushort)(data.CPinfodata.dalicapt8.offsetSEN + 8);
            data.CPinfodata.projset.offsetSEC = (ushort)(data.CPinfodata.dalicapt8.offsetSEC + 8);
            data.CPinfodata.projset.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.projtype.offsetSE = 0;
            // Projection-type names and comments follow the 32 projection slots.
            data.CPinfodata.projtype.offsetSEN = (ushort)(data.CPinfodata.projset.offsetSEN + 32);
            data.CPinfodata.projtype.offsetSEC = (ushort)(data.CPinfodata.projset.offsetSEC + 32);
            data.CPinfodata.projtype.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.projcolor16.offset = (ushort)(data.CPinfodata.projset.offset + 1);
            data.CPinfodata.projcolor16.offsetSE = 0;
            // Color names and comments follow the 32 projection-type slots.
            data.CPinfodata.projcolor16.offsetSEN = (ushort)(data.CPinfodata.projtype.offsetSEN + 32);
            data.CPinfodata.projcolor16.offsetSEC = (ushort)(data.CPinfodata.projtype.offsetSEC + 32);
            data.CPinfodata.projcolor16.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            // With 8 types of 16 colors, 128 records × 4 bytes fill 8 blocks, so ambiances start
            // at block 32.
            data.CPinfodata.amb.offset = (ushort)(data.CPinfodata.projcolor16.offset + (data.CPinfodata.projtype.nb * data.CPinfodata.projcolor16.nb) / 16);
            data.CPinfodata.amb.offsetSE = 0;
            data.CPinfodata.amb.offsetSEN = (ushort)(data.CPinfodata.projcolor16.offsetSEN + (data.CPinfodata.projtype.nb * data.CPinfodata.projcolor16.nb));
            data.CPinfodata.amb.offsetSEC = (ushort)(data.CPinfodata.projcolor16.offsetSEC + (data.CPinfodata.projtype.nb * data.CPinfodata.projcolor16.nb));
            data.CPinfodata.amb.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.amblist4.offset = (ushort)(data.CPinfodata.amb.offset + data.CPinfodata.amb.nb);
            data.CPinfodata.amblist4.offsetSE = 0;
            data.CPinfodata.amblist4.offsetSEN = (ushort)(data.CPinfodata.amb.offsetSEN + data.CPinfodata.amb.nb);
            data.CPinfodata.amblist4.offsetSEC = (ushort)(data.CPinfodata.amb.offsetSEC + data.CPinfodata.amb.nb);
            data.CPinfodata.amblist4.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.scndyn.offset = (ushort)(data.CPinfodata.amblist4.offset + (data.CPinfodata.amblist4.nb >> 2));
            data.CPinfodata.scndyn.offsetSE = 0;
            data.CPinfodata.scndyn.offsetSEN = (ushort)(data.CPinfodata.amblist4.offsetSEN + data.CPinfodata.amblist4.nb);
            data.CPinfodata.scndyn.offsetSEC = (ushort)(data.CPinfodata.amblist4.offsetSEC + data.CPinfodata.amblist4.nb);
            data.CPinfodata.scndyn.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            // Two blocks per scenario, matching the 128-byte records.
            data.CPinfodata.cond.offset = (ushort)(data.CPinfodata.scndyn.offset + 2 * data.CPinfodata.scndyn.nb);
            data.CPinfodata.cond.offsetSE = 0;
            data.CPinfodata.cond.offsetSEN = (ushort)(data.CPinfodata.scndyn.offsetSEN + data.CPinfodata.scndyn.nb);
            data.CPinfodata.cond.offsetSEC = (ushort)(data.CPinfodata.scndyn.offsetSEC + data.CPinfodata.scndyn.nb);
            data.CPinfodata.cond.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.condlist4.offset = (ushort)(data.CPinfodata.cond.offset + data.CPinfodata.cond.nb);
            data.CPinfodata.condlist4.offsetSE = 0;
            data.CPinfodata.condlist4.offsetSEN = (ushort)(data.CPinfodata.cond.offsetSEN + data.CPinfodata.cond.nb);
            data.CPinfodata.condlist4.offsetSEC = (ushort)(data.CPinfodata.cond.offsetSEC + data.CPinfodata.cond.nb);
            data.CPinfodata.condlist4.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.daligrtp2.offset = (ushort)(data.CPinfodata.condlist4.offset + (data.CPinfodata.condlist4.nb >> 2));
            data.CPinfodata.daligrtp2.offsetSE = 0;
            data.CPinfodata.daligrtp2.offsetSEN = (ushort)(data.CPinfodata.condlist4.offsetSEN + data.CPinfodata.condlist4.nb);
            data.CPinfodata.daligrtp2.offsetSEC = (ushort)(data.CPinfodata.condlist4.offsetSEC + data.CPinfodata.condlist4.nb);
            data.CPinfodata.daligrtp2.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            // With the second DALI line present, its balun blocks start 5 blocks after its groups.
            if (data.CPinfodata.daligrtp2.nb == 1)
            {
                data.CPinfodata.dalibal2.offset = (ushort)(data.CPinfodata.daligrtp2.offset + 5);
            }
            else
            {
                data.CPinfodata.dalibal2.offset = (ushort)(data.CPinfodata.daligrtp2.offset + (data.CPinfodata.daligrtp2.nb >> 1));
            }
            data.CPinfodata.dalibal2.offsetSE = 0;
            data.CPinfodata.dalibal2.offsetSEN = 0;
            data.CPinfodata.dalibal2.offsetSEC = 0;
            data.CPinfodata.dalibal2.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.calday.offset = 0;
            // Calendar schedule offsets chain in bytes from the end of the projection-type data:
            // 16 bytes per type, then 240 per day type, 8 per week and 28 per month.
            data.CPinfodata.calday.offsetSE = (ushort)(data.CPinfodata.projtype.offsetSE + (16 * data.CPinfodata.projtype.nb));
            if (data.CPinfodata.daligrtp2.nb == 1)
            {
                // CPNAME_OCCUPANCY × 2 is 32, the second line's 16 group and 16 type name slots.
                data.CPinfodata.calday.offsetSEN = (ushort)(data.CPinfodata.daligrtp2.offsetSEN + CPNAME_OCCUPANCY*2);
                data.CPinfodata.calday.offsetSEC = (ushort)(data.CPinfodata.daligrtp2.offsetSEC + 32);
            }
            else
            {
                data.CPinfodata.calday.offsetSEN = (ushort)(data.CPinfodata.dalibal2.offsetSEN + data.CPinfodata.daligrtp2.nb);
                data.CPinfodata.calday.offsetSEC = (ushort)(data.CPinfodata.dalibal2.offsetSEC + data.CPinfodata.dalibal2.nb);
            }
            data.CPinfodata.calday.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.calweek.offset = 0;
            data.CPinfodata.calweek.offsetSE = (ushort)(data.CPinfodata.calday.offsetSE + (CPCAL_DAYSTEPNB * 4) * data.CPinfodata.calday.nb);
            data.CPinfodata.calweek.offsetSEN = (ushort)(data.CPinfodata.calday.offsetSEN + data.CPinfodata.calday.nb);
            data.CPinfodata.calweek.offsetSEC = (ushort)(data.CPinfodata.calday.offsetSEC + data.CPinfodata.calday.nb);
            data.CPinfodata.calweek.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.calmonth.offset = 0;
            data.CPinfodata.calmonth.offsetSE = (ushort)(data.CPinfodata.calweek.offsetSE + 8 * data.CPinfodata.calweek.nb);
            data.CPinfodata.calmonth.offsetSEN = (ushort)(data.CPinfodata.calweek.offsetSEN + data.CPinfodata.calweek.nb);
            data.CPinfodata.calmonth.offsetSEC = (ushort)(data.CPinfodata.calweek.offsetSEC + data.CPinfodata.calweek.nb);
            data.CPinfodata.calmonth.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.calyear.offset = 0;
            data.CPinfodata.calyear.offsetSE = (ushort)(data.CPinfodata.calmonth.offsetSE + 28*data.CPinfodata.calmonth.nb);
            data.CPinfodata.calyear.offsetSEN = 0;
            data.CPinfodata.calyear.offsetSEC = 0;
            data.CPinfodata.calyear.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            // Screen lines come after the second DALI line's balun when that line exists,
            // otherwise after the condition lists.
            if (data.CPinfodata.daligrtp2.nb == 1)
            {
                data.CPinfodata.screenline.offset = (ushort)(data.CPinfodata.dalibal2.offset + 1);
            }
            else
            {
                data.CPinfodata.screenline.offset = (ushort)(data.CPinfodata.condlist4.offset + (data.CPinfodata.condlist4.nb >> 2));
            }
            data.CPinfodata.screenline.offsetSE = 0;
            data.CPinfodata.screenline.offsetSEN = 0;
            data.CPinfodata.screenline.offsetSEC = 0;
            data.CPinfodata.screenline.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.userrun.offset = 0;
            // User-run data follows the year records of 384 bytes each.
            data.CPinfodata.userrun.offsetSE = (ushort)(data.CPinfodata.calyear.offsetSE + 384 * data.CPinfodata.calyear.nb);
            data.CPinfodata.userrun.offsetSEN = 0;
            data.CPinfodata.userrun.offsetSEC = 0;
            data.CPinfodata.userrun.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.planproj.offset = 0;
            // userrun.nb scales the 438-byte record here, so this offset depends on the count the
            // caller left in userrun.nb.
            data.CPinfodata.planproj.offsetSE = (ushort)(data.CPinfodata.userrun.offsetSE + data.CPinfodata.userrun.nb * 438);
            data.CPinfodata.planproj.offsetSEN = 0;
            data.CPinfodata.planproj.offsetSEC = 0;
            data.CPinfodata.planproj.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.chgthivete.offset = 0;
            data.CPinfodata.chgthivete.offsetSE = (ushort)(data.CPinfodata.planproj.offsetSE + 5 * data.CPinfodata.planproj.nb);
            data.CPinfodata.chgthivete.offsetSEN = 0;
            data.CPinfodata.chgthivete.offsetSEC = 0;
            data.CPinfodata.chgthivete.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            data.CPinfodata.daliscenepos.offset = 0;
            // The 224 bytes are the 28 clock-change dates of 8 bytes each.
            data.CPinfodata.daliscenepos.offsetSE = (ushort)(data.CPinfodata.chgthivete.offsetSE + 224);		// 28 dates * 8bytes
            data.CPinfodata.daliscenepos.offsetSEN = 0;
            data.CPinfodata.daliscenepos.offsetSEC = 0;
            data.CPinfodata.daliscenepos.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.daliscene.offset = 0;
            data.CPinfodata.daliscene.offsetSE = (ushort)(data.CPinfodata.daliscenepos.offsetSE + 512 * data.CPinfodata.daliscenepos.nb);
            // DALI scene names and comments follow the month slots, matching the order the name
            // loops write.
            data.CPinfodata.daliscene.offsetSEN = (ushort)(data.CPinfodata.calmonth.offsetSEN + data.CPinfodata.calmonth.nb);
            data.CPinfodata.daliscene.offsetSEC = (ushort)(data.CPinfodata.calmonth.offsetSEC + data.CPinfodata.calmonth.nb);
            data.CPinfodata.daliscene.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.winsoft.offset = 0;			// not used
            data.CPinfodata.winsoft.offsetSE = (ushort)(data.CPinfodata.daliscene.offsetSE + 64 * data.CPinfodata.daliscene.nb);
            data.CPinfodata.winsoft.offsetSEN = 0;
            data.CPinfodata.winsoft.offsetSEC = 0;
            data.CPinfodata.winsoft.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC
            data.CPinfodata.daliscene2.offset = 0;
            data.CPinfodata.daliscene2.offsetSE = (ushort)(data.CPinfodata.winsoft.offsetSE + data.CPinfodata.winsoft.nb);	// pas d'infos pour winsoft
            data.CPinfodata.daliscene2.offsetSEN = 0;	// pas de descriptif pour scene interne
            data.CPinfodata.daliscene2.offsetSEC = 0;	// pas de commentaires pour scene interne
            data.CPinfodata.daliscene2.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            // ambcw blocks sit right after the screen lines, which is also where they are written
            // below.
            data.CPinfodata.ambcw.offset = (ushort)(data.CPinfodata.screenline.offset + data.CPinfodata.screenline.nb);
            data.CPinfodata.ambcw.offsetSE = 0;
            data.CPinfodata.ambcw.offsetSEN = (ushort)(data.CPinfodata.daliscene.offsetSEN + data.CPinfodata.daliscene.nb);
            data.CPinfodata.ambcw.offsetSEC = (ushort)(data.CPinfodata.daliscene.offsetSEC + data.CPinfodata.daliscene.nb);
            data.CPinfodata.ambcw.offsetUCE = 0;		// pas utilise avec les tests cpuce avant celui du SEC

            // filling structures from array

            // fileconf
            i = 0;
            // Serialization follows the block order cpdataarraysToclass reads, starting at byte 0
            // of cpflash.
            data.CPfileconf.to64bytesarray(cpflash, i);
            i += 64;

            // info
            for (j = 0; j < data.CPfileconf.cpinfoblocnb; j++)
            {
                data.CPinfodata.to64bytesarray(cpflash, i, j);
                i += 64;
            }
            // daligr
            for (j = 0; j < 5; j++)
            {
                data.CPdaligrtp.to64bytesarray(cpflash, i, j);
                i += 64;
            }
            // dalibal
            for (j = 0; j < 2; j++)
            {
                data.CPdalibal.to64bytesarray(cpflash, i, j);
                i += 64;
            }
            // dmxgr
            for (j = 0; j < 7; j++)
            {
                data.CPdmxgrtp.to64bytesarray(cpflash, i, j);
                i += 64;
            }
            // dmxchann
            for (j = 0; j < 7; j++)
            {
                data.CPdmxchannel.to64bytesarray(cpflash, i, j);
                i += 64;
            }
            data.CPcaptarray.to64bytesarray(cpflash, i);
            i += 64;
            data.CPdalicaptarray.to64bytesarray(cpflash, i);
            i += 64;
            data.CPprojset.to64bytesarray(cpflash, i);
            i += 64;
            for (j = 0; j < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; j++)		// /!!!!!\ projcolor4 non utilises
            {
                data.CPprojcolor[j].to4bytesarray(cpflash, i, 0);
                i += 4;
            }
            for (j = 0; j < data.CPinfodata.amb.nb; j++)
            {
                data.CPamb[j].to64bytesarray(cpflash, i);
                i += 64;
            }
            for (j = 0; j < data.CPinfodata.amblist4.nb; j++)		// /!!!!!\ sans les 4
            {
                data.CPamblist[j].to16bytesarray(cpflash, i, 0);
                i += 16;
            }
            for (j = 0; j < data.CPinfodata.scndyn.nb; j++)		// /!!!!!\ doubles donc 128 bytes
            {
                data.CPscndyn[j].to128bytesarray(cpflash, i);
                i += 128;
            }
            for (j = 0; j < data.CPinfodata.cond.nb; j++)		// /!!!!!\ sans les 4
            {
                data.CPcond[j].to64bytesarray(cpflash, i);
                i += 64;
            }
            for (j = 0; j < data.CPinfodata.condlist4.nb; j++)		// /!!!!!\ sans les 4
            {
                data.CPcondlist[j].to16bytesarray(cpflash, i, 0);
                i += 16;
            }

            // daligr2
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                // cpmode was set with DALI2 above, so these seven blocks are always written here.
                for (j = 0; j < 5; j++)
                {
                    data.CPdaligrtp2.to64bytesarray(cpflash, i, j);
                    i += 64;
                }

                // dalibal
                for (j = 0; j < 2; j++)
                {
                    data.CPdalibal2.to64bytesarray(cpflash, i, j);
                    i += 64;
                }
            }
            for (j = 0; j < data.CPinfodata.screenline.nb; j++)
            {
                data.CPscreenline[j].to64bytesarray(cpflash, i);
                i += 64;
            }
            // 3.0		// /!!!!!\ ambcw apres les lignes ecran (cf ambcw.offset et lecture)
            if (data.CPfileconf.cpinfoblocnb >= 8)
            {
                // The eighth info block exists only when ambcw.nb is nonzero, so this guard and
                // the count agree.
                for (j = 0; j < data.CPinfodata.ambcw.nb; j++)
                {
                    data.CPambcw[j].to16bytesarray(cpflash, i);
                    i += 16;
                }
            }

            // Clearing all of cpse also writes the padding between sections and the 5 unused bytes
            // of each name slot as zeros.
            for (uint l = 0; l < cpse.Length; l++)
            {
                cpse[l] = 0;	// on efface les eventuels descriptif du prec afin d'eviter de rendre le fichier invalide et eventuellement faussse identification config.
            }

            i = 0;

            // Schedule data is written packed from byte 0, in the same order cpdataarraysToclass
            // reads it.
            for (j = 0; j < data.CPinfodata.projtype.nb; j++)
            {
                data_se.projtype[j].to16bytesarray(cpse, i);
                i += 16;
            }
            for (j = 0; j < data.CPinfodata.calday.nb; j++)		// 60 steps sur 4 bytes
            {
                data_se.calday[j].to240bytesarray(cpse, i);
                i += 240;
            }
            for (j = 0; j < data.CPinfodata.calweek.nb; j++)
            {
                data_se.calweek[j].to8bytesarray(cpse, i);
                i += 8;
            }
            for (j = 0; j < data.CPinfodata.calmonth.nb; j++)
            {
                data_se.calmonth[j].to28bytesarray(cpse, i);
                i += 28;
            }
            for (j = 0; j < data.CPinfodata.calyear.nb; j++)
            {
                data_se.calyear[j].to384bytesarray(cpse, i);
                i += 384;
            }
            data_se.userrun.to438bytesarray(cpse, i);
            i += 438;

            for (j = 0; j < data.CPinfodata.planproj.nb; j++)
            {
                data_se.planproj[j].to5bytesarray(cpse, i);
                i += 5;
            }
            // All 28 date records are written regardless of the counts, the 224 bytes counted
            // above.
            for (j = 0; j < CP_CHGTHIVETE_NB; j++)
            {
                data_se.chgthivete.date[j].to8bytesarray(cpse, i);
                i += 8;
            }
            if (data.CPinfodata.daliscenepos.nb != 0)
            {
                data_se.dalisceneplan.to512bytesarray(cpse, i);
                i += 512;
            }
            for (j = 0; j < data.CPinfodata.daliscene.nb; j++)
            {
                data_se.daliscene[j].to64bytesarray(cpse, i);
                i += 64;
            }

            // offsets des descriptifs
            offsetdesc = data.CPfileconf.cpstructseblocnb;
            // Names start at the schedule byte count rounded up to 64: 2000 bytes gives (2000 &
            // 0xFFC0) + 64 = 2048.
            if ((offsetdesc & 0x3F) != 0)
            {
                offsetdesc = (offsetdesc & 0xFFC0) + 64;	// nb struct bocs structse /!!!!!\ 4+config
            }

            i = offsetdesc;
            // Each name copies its 11 bytes into a 16-byte slot; the cleared cpse keeps the other
            // 5 at 0.
            for (j = 0; j < CPDALI_GR_NB; j++)
            {
                Buffer.BlockCopy(data_sen.dali_gr[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPDALI_TYPE_NB; j++)
            {
                Buffer.BlockCopy(data_sen.dali_grtype[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPDMX_GR_NB; j++)
            {
                Buffer.BlockCopy(data_sen.dmx_gr[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPDMX_TYPE_NB; j++)
            {
                Buffer.BlockCopy(data_sen.dmx_grtype[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPCAPT_NB; j++)
            {
                Buffer.BlockCopy(data_sen.capt[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPDALI_CAPT_NB; j++)
            {
                Buffer.BlockCopy(data_sen.dalicapt[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPPROJ_NB; j++)
            {
                Buffer.BlockCopy(data_sen.proj[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < CPPROJ_TYPE_NBMAX; j++)
            {
                Buffer.BlockCopy(data_sen.projtype[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; j++)
            {
                Buffer.BlockCopy(data_sen.projcolor[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.amb.nb; j++)
            {
                Buffer.BlockCopy(data_sen.amb[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.amblist4.nb; j++)
            {
                Buffer.BlockCopy(data_sen.amblist[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.scndyn.nb; j++)
            {
                Buffer.BlockCopy(data_sen.scndyn[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.cond.nb; j++)
            {
                Buffer.BlockCopy(data_sen.cond[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.condlist4.nb; j++)
            {
                Buffer.BlockCopy(data_sen.condlist[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }

            // The branch without DALI2 only advances i, leaving zeroed slots so later names keep
            // their positions.
            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                {
                    // dali 2
                    // gr dali        
                    for (j = 0; j < CPDALI_GR_NB; j++)
                    {
                        Buffer.BlockCopy(data_sen.dali_gr2[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                        i += CPNAME_OCCUPANCY;
                    }
                    for (j = 0; j < CPDALI_TYPE_NB; j++)
                    {
                        Buffer.BlockCopy(data_sen.dali_grtype2[j].name, 0, cpse, i, CPNAME_SIZE);
                        i += CPNAME_OCCUPANCY;
                    }
                }
            }
            else
            {
                for (j = 0; j < data.CPinfodata.daligrtp2.nb; j++)
                {
                    i += CPNAME_OCCUPANCY;
                }
                for (j = 0; j < data.CPinfodata.dalibal2.nb; j++)
                {
                    i += CPNAME_OCCUPANCY;
                }
            }
            for (j = 0; j < data.CPinfodata.calday.nb; j++)
            {
                Buffer.BlockCopy(data_sen.calday[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.calweek.nb; j++)
            {
                Buffer.BlockCopy(data_sen.calweek[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }
            for (j = 0; j < data.CPinfodata.calmonth.nb; j++)
            {
                Buffer.BlockCopy(data_sen.calmonth[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }

            for (j = 0; j < data.CPinfodata.daliscene.nb; j++)
            {
                Buffer.BlockCopy(data_sen.daliscene[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                i += CPNAME_OCCUPANCY;
            }

            // ambcw names are written only in the 8-block form, which is used exactly when
            // ambcw.nb is nonzero.
            if (data.CPfileconf.cpinfoblocnb >= 8)
            {		// /!!!!!\ descriptif des ambcw
                for (j = 0; j < data.CPinfodata.ambcw.nb; j++)
                {
                    Buffer.BlockCopy(data_sen.ambcw[j].name, 0, cpse, i, CPNAME_SIZE);	// the short name is sent with the byte 0 as if not have the proper LSB value skip it...
                    i += CPNAME_OCCUPANCY;
                }
            }

            // offsets des commentaires
            offsetdesc += data.CPfileconf.cpstructsenblocnb * CPNAME_OCCUPANCY;			// /!!!!!\ 16 au lieu de 11
            // Comments start after the name section rounded up to 64: a name start of 2048 plus
            // 400 names × 16 gives 8448, already a multiple of 64.
            if ((offsetdesc & 0x3F) != 0)
            {
                offsetdesc = (offsetdesc & 0xFFC0) + 64;
            }
            i = offsetdesc;

            // The project comment fills slot 0, matching offsetSEC = 1 for the first DALI group
            // comment.
            Buffer.BlockCopy(data_sec.project.comment, 0, cpse, i, CPCOMMENT_SIZE);
            i += CPCOMMENT_SIZE;

            // 16 dali gr, 16 dali grtypes
            for (j = 0; j < CPDALI_GR_NB; j++)
            {
                Buffer.BlockCopy(data_sec.dali_gr[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < CPDALI_TYPE_NB; j++)
            {
                Buffer.BlockCopy(data_sec.dali_grtype[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            // 90 dmx gr, 16 dmx grtypes
            for (j = 0; j < CPDMX_GR_NB; j++)
            {
                Buffer.BlockCopy(data_sec.dmx_gr[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < CPDMX_TYPE_NB; j++)
            {
                Buffer.BlockCopy(data_sec.dmx_grtype[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            // 32 capts, 8 daliCapts
            for (j = 0; j < CPCAPT_NB; j++)
            {
                Buffer.BlockCopy(data_sec.capt[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < CPDALI_CAPT_NB; j++)
            {
                Buffer.BlockCopy(data_sec.dalicapt[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            // 32 projs, 32 projtypes, 32*16 acesscolors
            for (j = 0; j < CPPROJ_NB; j++)
            {
                Buffer.BlockCopy(data_sec.proj[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < CPPROJ_TYPE_NBMAX; j++)
            {
                Buffer.BlockCopy(data_sec.projtype[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }

            for (j = 0; j < data.CPinfodata.projcolor16.nb * data.CPinfodata.projtype.nb; j++)
            {
                Buffer.BlockCopy(data_sec.projcolor[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.amb.nb; j++)
            {
                Buffer.BlockCopy(data_sec.amb[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.amblist4.nb; j++)
            {
                Buffer.BlockCopy(data_sec.amblist[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.scndyn.nb; j++)
            {
                Buffer.BlockCopy(data_sec.scndyn[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.cond.nb; j++)
            {
                Buffer.BlockCopy(data_sec.cond[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.condlist4.nb; j++)
            {
                Buffer.BlockCopy(data_sec.condlist[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }

            if ((data.CPfileconf.cpmode & ControllerConfig.CPMODE_DALI2) != 0)
            {
                {
                    // dali 2
                    // 16 dali gr, 16 dali grtypes
                    for (j = 0; j < CPDALI_GR_NB; j++)
                    {
                        Buffer.BlockCopy(data_sec.dali_gr2[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                        i += CPCOMMENT_SIZE;
                    }
                    for (j = 0; j < CPDALI_TYPE_NB; j++)
                    {
                        Buffer.BlockCopy(data_sec.dali_grtype2[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                        i += CPCOMMENT_SIZE;
                    }
                }
            }
            else
            {
                for (j = 0; j < data.CPinfodata.daligrtp2.nb; j++)
                {
                    i += CPCOMMENT_SIZE;
                }
                for (j = 0; j < data.CPinfodata.dalibal2.nb; j++)
                {
                    i += CPCOMMENT_SIZE;
                }
            }
            for (j = 0; j < data.CPinfodata.calday.nb; j++)
            {
                Buffer.BlockCopy(data_sec.calday[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.calweek.nb; j++)
            {
                Buffer.BlockCopy(data_sec.calweek[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.calmonth.nb; j++)
            {
                Buffer.BlockCopy(data_sec.calmonth[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            for (j = 0; j < data.CPinfodata.daliscene.nb; j++)
            {
                Buffer.BlockCopy(data_sec.daliscene[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                i += CPCOMMENT_SIZE;
            }
            if (data.CPfileconf.cpinfoblocnb >= 8)
            {		// /!!!!!\ descriptif des ambcw
                for (j = 0; j < data.CPinfodata.ambcw.nb; j++)
                {
                    Buffer.BlockCopy(data_sec.ambcw[j].comment, 0, cpse, i, CPCOMMENT_SIZE);
                    i += CPCOMMENT_SIZE;
                }
            }

            // uce  /!!!!!\ on a pas le passage /32

            cpuce[0] = eeprom.uce.ihm_langue;
            // The user block is built from the EEPROM settings rather than from data.
            cpuce[1] = eeprom.uce.chgthourenable;

            // cpuce layout: byte 0 the language, byte 1 the clock-change mode, bytes 2 to 17
            // passwords 0 to 3 at 4 bytes each, 18 to 25 the location, 26 to 41 passwords 4 to 7;
            // bytes 42 to 63 keep their earlier contents.
            for (j = 0; j < 4; j++)
            {
                // BitConverter.GetBytes gives the uint in machine byte order, little-endian on the
                // usual platforms; CPIHM_USERLEVEL (4) is the byte count.
                Buffer.BlockCopy(BitConverter.GetBytes(eeprom.uce.password[j]), 0, cpuce, 2 + 4 * j, CPIHM_USERLEVEL);	// java saves in reverse order
            }

            // The location goes at byte 18, after the four 4-byte passwords.
            eeprom.uce.location.to8bytesarray(cpuce, 2 + 4 * 4);	// + 4levels * 4bytes 
            for (j = 4; j < 8; j++)
            {
                // 10 + 4 × j puts password 4 at byte 26, right after the 8-byte location, and
                // password 7 at bytes 38 to 41.
                Buffer.BlockCopy(BitConverter.GetBytes(eeprom.uce.password[j]), 0, cpuce, 10 + 4 * j, CPIHM_USERLEVEL);	// java saves in reverse order
            }

            return (0);
        }

        /// <summary>
        /// computes the index in the colors array of a projection color
        /// </summary>
        /// <param name="projnb">Projection number</param>
        /// <param name="colornb">color number in the projection type</param>
        /// <returns>index in the colors array</returns>
        public ushort proj_getindexcolor(byte projnb, byte colornb)
        {
            // Colors are stored per projection type in runs of projcolor16.nb, so the index is the
            // type assigned to the projection times that run length plus the color number: a
            // projection of type 2, 16 colors per type and color 3 give 35.
            ushort index;

            index = (ushort)(data.CPprojset.projtype[projnb] * data.CPinfodata.projcolor16.nb);		// index 8 bits
            index += colornb;

            return (index);
        }

        /*! \brief CP_romisprojvalid converts byte array to 13 bit array >>6 to 3 and /64 to /8
* \return the bit status
* \param projvalid 13 bit array as projvalues bits, size = (CPPROJ_NB >> 3);
* \param projnb the bit value of the element array to be retrieved
*/
        public static byte CP_romisprojvalid(ref byte[] projvalid, int projnb)
        {
            // projnb >> 3 picks the byte and projnb & 7 the bit: projnb 10 reads bit 2 of byte 1
            // and returns 4 if it is set, 0 if not, so callers test for nonzero rather than for 1.
            return ((byte)(projvalid[projnb >> 3] & CP_mask8bitsOn[projnb & 7]));
        }

        /// <summary>
        /// The parsed configuration objects are per instance, while the byte arrays they are
        /// converted from (cpflash, cpse, cpuce) are static and shared by every instance.
        /// </summary>
        public ControllerConfig.CPDATA data = new ControllerConfig.CPDATA();
        /// <summary>
        /// eeprom supplies the cpuce bytes written by cpdataarraysFromclass and has its own file
        /// through writetofile and readfromfile.
        /// </summary>
        public ControllerConfig.CPDATA_EEPROM eeprom = new ControllerConfig.CPDATA_EEPROM();
        /// <summary>
        /// data_se, data_sen and data_sec mirror the three parts of cpse: schedule records, 16-byte
        /// names and 32-byte comments.
        /// </summary>
        public ControllerConfig.CPDATA_SE data_se = new ControllerConfig.CPDATA_SE();
        public ControllerConfig.CPDATA_SEN data_sen = new ControllerConfig.CPDATA_SEN();
        public ControllerConfig.CPDATA_SEC data_sec = new ControllerConfig.CPDATA_SEC();

        public ControllerConfig()
        {
            int i;
            // Fills the static default clock-change table from the 8-byte rows of
            // standardhivetedata; every new instance rebuilds it with the same values.
            for (i = 0; i < CP_CHGTHIVETE_NB; i++)
            {
                chgthivetestandarddate[i] = new ControllerConfig.CPCHGTHIVETEDATE(standardhivetedata, 8 * i);
            }
        }

        public static string pathFlashConfFile = @"\FlashDisk\CP.dat";
        /// <summary>
        /// name and version form the 18-byte header of the EEPROM file: writetofile copies 10 and 8
        /// bytes of them and readfromfile rejects a file whose first 18 bytes differ.
        /// </summary>
        private static string name = "WIN_CP    ";
        private static string version = "V01.00a0";

        /// <summary>
        /// Entry n has only bit n set, for n from 0 to 31; CPAMB.isprojvalid indexes it by
        /// projection number.
        /// </summary>
        public static readonly uint[] CP_mask32bitsOn = {                1,                2,               4,
                              8,               16,              32,               64,              128,
                            256,              512,            1024,             2048,             4096,            8192,
                          16384,            32768,           65536,           131072,           262144,          524288,
                        1048576,          2097152,        4194304,          8388608,          16777216,       33554432,
                       67108864,        134217728,      268435456,       536870912,        1073741824,     2147483648};

        /// <summary>
        /// Entry n is the complement of CP_mask32bitsOn[n], for clearing bit n with &amp;.
        /// </summary>
        public static readonly uint[] CP_mask32bitsOff = {        0xFFFFFFFE, 0xFFFFFFFD, 0xFFFFFFFB,
                         0xFFFFFFF7,       0xFFFFFFEF, 0xFFFFFFDF, 0xFFFFFFBF, 0xFFFFFF7F,
                         0xFFFFFEFF,       0xFFFFFDFF, 0xFFFFFBFF, 0xFFFFF7FF, 0xFFFFEFFF, 0xFFFFDFFF,
                          0xFFFFBFFF,     0xFFFF7FFF, 0xFFFEFFFF, 0xFFFDFFFF, 0xFFFBFFFF, 0xFFF7FFFF, 0xFFEFFFFF,
                       0xFFDFFFFF,        0xFFBFFFFF, 0xFF7FFFFF, 0xFEFFFFFF, 0xFDFFFFFF, 0xFBFFFFFF,
                       0xF7FFFFFF,        0xEFFFFFFF, 0xDFFFFFFF, 0xBFFFFFFF, 0x7FFFFFFF};

        /// <summary>
        /// 8-bit versions for testing (On) or clearing (Off) bit n of a byte, as CP_romisprojvalid
        /// does.
        /// </summary>
        public static readonly byte[] CP_mask8bitsOn = { 1, 2, 4, 8, 16, 32, 64, 128 };
        public static readonly byte[] CP_mask8bitsOff = { 0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F };

        /// <summary>
        /// Default clock-change dates, one per slot of the 28-year table, filled by the instance
        /// constructor.
        /// </summary>
        public static ControllerConfig.CPCHGTHIVETEDATE[] chgthivetestandarddate = new ControllerConfig.CPCHGTHIVETEDATE[CP_CHGTHIVETE_NB];

        public static bool ihmmode_master = true;
        public static bool ihmmode_TCPIP = false;
        public static bool dataenabled = false;
        public static bool datadownloading = false;
        public static bool datadownloadtostore = false;
        public static bool datadownloadednewfile = false;

        /// <summary>
        /// Raw file images shared by all instances: cpflash holds the file-configuration, info and
        /// structure blocks, cpse the schedule, name and comment sections, cpuce the 64-byte user
        /// block. Their lengths are the bounds fileTocparrays and cpdataarraysToclass check
        /// against.
        /// </summary>
        public static byte[] cpflash = new byte[32768];
        public static byte[] cpse = new byte[229376];
        public static byte[] cpuce = new byte[64];

        /// <summary>
        /// Creating one instance at type initialization runs the Wincpfileheader constructor, which
        /// fills the static header arrays that fileFromcparrays writes.
        /// </summary>
        public static ControllerConfig.Wincpfileheader wincpfileheader = new ControllerConfig.Wincpfileheader();

        // dates standard de changement d'heure : mois, jour, heure, min (ete) puis mois, jour, heure, min (hiver)
        private static readonly byte[] standardhivetedata = {
                3, 26, 2, 0, 10, 29, 3, 0,
                3, 25, 2, 0, 10, 28, 3, 0,
                3, 31, 2, 0, 10, 27, 3, 0,
                3, 30, 2, 0, 10, 26, 3, 0,
                3, 28, 2, 0, 10, 31, 3, 0,
                3, 27, 2, 0, 10, 30, 3, 0,
                3, 26, 2, 0, 10, 29, 3, 0,
                3, 25, 2, 0, 10, 28, 3, 0,
                3, 30, 2, 0, 10, 26, 3, 0,
                3, 29, 2, 0, 10, 25, 3, 0,
                3, 28, 2, 0, 10, 31, 3, 0,
                3, 27, 2, 0, 10, 30, 3, 0,
                3, 25, 2, 0, 10, 28, 3, 0,
                3, 31, 2, 0, 10, 27, 3, 0,
                3, 30, 2, 0, 10, 26, 3, 0,
                3, 29, 2, 0, 10, 25, 3, 0,
                3, 27, 2, 0, 10, 30, 3, 0,
                3, 26, 2, 0, 10, 29, 3, 0,
                3, 25, 2, 0, 10, 28, 3, 0,
                3, 31, 2, 0, 10, 27, 3, 0,
                3, 29, 2, 0, 10, 25, 3, 0,
                3, 28, 2, 0, 10, 31, 3, 0,
                3, 27, 2, 0, 10, 30, 3, 0,
                3, 26, 2, 0, 10, 29, 3, 0,
                3, 31, 2, 0, 10, 27, 3, 0,
                3, 30, 2, 0, 10, 26, 3, 0,
                3, 29, 2, 0, 10, 25, 3, 0,
                3, 28, 2, 0, 10, 31, 3, 0};

        /// <summary>
        /// Holds the structure-block items parsed from cpflash. The constructor allocates the array
        /// elements so the parsers can write into them directly.
        /// </summary>
        public class CPDATA
        {
            public CPDATA()
            {
                int i;

                for (i = 0; i < CPPROJ_COLOR_NB; i++)
                {
                    CPprojcolor[i] = new ControllerConfig.CPPROJCOLOR();
                }
                // Only 256 of the CPAMB_NB + 10 ambiance entries are created; cpdataarraysToclass
                // accepts at most 255 ambiances, so its loops stay within them.
                for (i = 0; i < 256; i++)
                {
                    CPamb[i] = new ControllerConfig.CPAMB();
                }
                for (i = 0; i < CPAMB_LIST_NB; i++)
                {
                    CPamblist[i] = new ControllerConfig.CPAMBLIST();
                }
                for (i = 0; i < CPSCNDYN_NBMAX; i++)
                {
                    CPscndyn[i] = new ControllerConfig.CPSCNDYN();
                }
                for (i = 0; i < CPCOND_NBMAX; i++)
                {
                    CPcond[i] = new ControllerConfig.CPCOND();
                }
                for (i = 0; i < CPCOND_LIST_NB; i++)
                {
                    CPcondlist[i] = new ControllerConfig.CPCONDLIST();
                }
                for (i = 0; i < CPSCREEN_LN_NB; i++)
                {
                    CPscreenline[i] = new ControllerConfig.CPSCREENLINE();
                }
                for (i = 0; i < CPAMBCW_NB; i++)
                {
                    CPambcw[i] = new ControllerConfig.CPAMBCW();
                }
            }

            public ControllerConfig.CPFileconf CPfileconf = new ControllerConfig.CPFileconf();
            public ControllerConfig.CPINFODATA CPinfodata = new ControllerConfig.CPINFODATA();

            /// <summary>
            /// CPdaligrtp2 and CPdalibal2 hold the second DALI line, read and written only when
            /// cpmode has CPMODE_DALI2.
            /// </summary>
            public ControllerConfig.CPDALIGRTP CPdaligrtp = new ControllerConfig.CPDALIGRTP();
            public ControllerConfig.CPDALIGRTP CPdaligrtp2 = new ControllerConfig.CPDALIGRTP();
            public ControllerConfig.CPDALIBAL CPdalibal2 = new ControllerConfig.CPDALIBAL();
            public ControllerConfig.CPDALIBAL CPdalibal = new ControllerConfig.CPDALIBAL();
            public ControllerConfig.CPDMXGRTP CPdmxgrtp = new ControllerConfig.CPDMXGRTP();
            public ControllerConfig.CPDMXCHANNELARRAY CPdmxchannel = new ControllerConfig.CPDMXCHANNELARRAY();
            public ControllerConfig.CPCAPTARRAY CPcaptarray = new ControllerConfig.CPCAPTARRAY();
            public ControllerConfig.CPDALICAPTARRAY CPdalicaptarray = new ControllerConfig.CPDALICAPTARRAY();
            public ControllerConfig.CPPROJSET CPprojset = new ControllerConfig.CPPROJSET();
            public ControllerConfig.CPPROJCOLOR[] CPprojcolor = new ControllerConfig.CPPROJCOLOR[CPPROJ_COLOR_NB];
            public ControllerConfig.CPAMB[] CPamb = new ControllerConfig.CPAMB[ControllerConfig.CPAMB_NB + 10];
            public ControllerConfig.CPAMBLIST[] CPamblist = new ControllerConfig.CPAMBLIST[CPAMB_LIST_NB];
            public ControllerConfig.CPSCNDYN[] CPscndyn = new ControllerConfig.CPSCNDYN[CPSCNDYN_NBMAX];
            public ControllerConfig.CPCOND[] CPcond = new ControllerConfig.CPCOND[CPCOND_NBMAX];
            public ControllerConfig.CPCONDLIST[] CPcondlist = new ControllerConfig.CPCONDLIST[CPCOND_LIST_NB];
            public ControllerConfig.CPSCREENLINE[] CPscreenline = new ControllerConfig.CPSCREENLINE[CPSCREEN_LN_NB];
            public ControllerConfig.CPAMBCW[] CPambcw = new ControllerConfig.CPAMBCW[CPAMBCW_NB];
        }

        /// <summary>
        /// Holds the schedule-section items parsed from cpse: projection-type records, calendars,
        /// user run, plan positions, clock-change dates and DALI scenes.
        /// </summary>
        public class CPDATA_SE
        {
            public CPDATA_SE()
            {
                int i;

                for (i = 0; i < CPPROJ_TYPE_NB; i++)
                {
                    projtype[i] = new ControllerConfig.CPPROJTYPE_SE();
                }
                for (i = 0; i < CPCAL_DAY_NB; i++)
                {
                    calday[i] = new ControllerConfig.CPCALDAY_SE();
                }
                for (i = 0; i < CPCAL_WEEK_NB; i++)
                {
                    calweek[i] = new ControllerConfig.CPCALWEEK_SE();
                }
                for (i = 0; i < CPCAL_MONTH_NB; i++)
                {
                    calmonth[i] = new ControllerConfig.CPCALMONTH_SE();
                }
                for (i = 0; i < CPCAL_YEAR_NB; i++)
                {
                    calyear[i] = new ControllerConfig.CPCALYEAR_SE();
                }
                for (i = 0; i < CPPLAN_PROJ_NB; i++)
                {
                    planproj[i] = new ControllerConfig.CPPLANPROJ_SE();
                }
                for (i = 0; i < CPDALISCENE_NB; i++)
                {
                    daliscene[i] = new ControllerConfig.CPDALISCENE_SE();
                }
                for (i = 0; i < CPDALISCENE_NB; i++)
                {
                    daliscene2[i] = new ControllerConfig.CPDALISCENE_SE();
                }

            }

            public ControllerConfig.CPPROJTYPE_SE[] projtype = new ControllerConfig.CPPROJTYPE_SE[CPPROJ_TYPE_NB];
            public ControllerConfig.CPCALDAY_SE[] calday = new ControllerConfig.CPCALDAY_SE[CPCAL_DAY_NB];
            public ControllerConfig.CPCALWEEK_SE[] calweek = new ControllerConfig.CPCALWEEK_SE[CPCAL_WEEK_NB];
            public ControllerConfig.CPCALMONTH_SE[] calmonth = new ControllerConfig.CPCALMONTH_SE[CPCAL_MONTH_NB];
            public ControllerConfig.CPCALYEAR_SE[] calyear = new ControllerConfig.CPCALYEAR_SE[CPCAL_YEAR_NB];
            public ControllerConfig.CPUSERRUN_SE userrun = new ControllerConfig.CPUSERRUN_SE();
            public ControllerConfig.CPPLANPROJ_SE[] planproj = new ControllerConfig.CPPLANPROJ_SE[CPPLAN_PROJ_NB];
            public ControllerConfig.CPCHGTHIVETE_SE chgthivete = new ControllerConfig.CPCHGTHIVETE_SE();
            /// <summary>
            /// The position table is one 512-byte record, read or written only when daliscenepos.nb
            /// is nonzero.
            /// </summary>
            public ControllerConfig.CPDALISCENEPOS_SE dalisceneplan = new ControllerConfig.CPDALISCENEPOS_SE();
            public ControllerConfig.CPDALISCENE_SE[] daliscene = new ControllerConfig.CPDALISCENE_SE[CPDALISCENE_NB];
            public ControllerConfig.CPDALISCENE_SE[] daliscene2 = new ControllerConfig.CPDALISCENE_SE[CPDALISCENE_NB];
        }

        /// <summary>
        /// One CPNAME per nameable item, in arrays sized to each capacity; cpdataarraysToclass and
        /// cpdataarraysFromclass walk them in the same fixed order to map them onto 16-byte slots
        /// in cpse.
        /// </summary>
        public class CPDATA_SEN
        {
            public CPDATA_SEN()
            {
                int i;


                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    dali_gr[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDALI_TYPE_NB; i++)
                {
                    dali_grtype[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDMX_GR_NB; i++)
                {
                    dmx_gr[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDMX_TYPE_NB; i++)
                {
                    dmx_grtype[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCAPT_NB; i++)
                {
                    capt[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDALI_CAPT_NB; i++)
                {
                    dalicapt[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPPROJ_NB; i++)
                {
                    proj[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    projtype[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPPROJ_COLOR_NB; i++)
                {
                    projcolor[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPAMB_NB; i++)
                {
                    amb[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPAMB_LIST_NB; i++)
                {
                    amblist[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPSCNDYN_NB; i++)
                {
                    scndyn[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCOND_NB; i++)
                {
                    cond[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCOND_LIST_NB; i++)
                {
                    condlist[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    dali_gr2[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDALI_TYPE_NB; i++)
                {
                    dali_grtype2[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCAL_DAY_NB; i++)
                {
                    calday[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCAL_WEEK_NB; i++)
                {
                    calweek[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPCAL_MONTH_NB; i++)
                {
                    calmonth[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPDALISCENE_NB; i++)
                {
                    daliscene[i] = new ControllerConfig.CPNAME();
                }
                for (i = 0; i < CPAMBCW_NB; i++)
                {
                    ambcw[i] = new ControllerConfig.CPNAME();
                }

            }

            public ControllerConfig.CPNAME[] dali_gr = new ControllerConfig.CPNAME[CPDALI_GR_NB];
            public ControllerConfig.CPNAME[] dali_grtype = new ControllerConfig.CPNAME[CPDALI_TYPE_NB];
            public ControllerConfig.CPNAME[] dmx_gr = new ControllerConfig.CPNAME[CPDMX_GR_NB];
            public ControllerConfig.CPNAME[] dmx_grtype = new ControllerConfig.CPNAME[CPDMX_TYPE_NB];
            public ControllerConfig.CPNAME[] capt = new ControllerConfig.CPNAME[CPCAPT_NB];
            public ControllerConfig.CPNAME[] dalicapt = new ControllerConfig.CPNAME[CPDALI_CAPT_NB];
            public ControllerConfig.CPNAME[] proj = new ControllerConfig.CPNAME[CPPROJ_NB];
            public ControllerConfig.CPNAME[] projtype = new ControllerConfig.CPNAME[CPPROJ_TYPE_NBMAX];
            public ControllerConfig.CPNAME[] projcolor = new ControllerConfig.CPNAME[CPPROJ_COLOR_NB];
            public ControllerConfig.CPNAME[] amb = new ControllerConfig.CPNAME[CPAMB_NB];
            public ControllerConfig.CPNAME[] amblist = new ControllerConfig.CPNAME[CPAMB_LIST_NB];
            public ControllerConfig.CPNAME[] scndyn = new ControllerConfig.CPNAME[CPSCNDYN_NB];
            public ControllerConfig.CPNAME[] cond = new ControllerConfig.CPNAME[CPCOND_NB];
            public ControllerConfig.CPNAME[] condlist = new ControllerConfig.CPNAME[CPCOND_LIST_NB];
            public ControllerConfig.CPNAME[] dali_gr2 = new ControllerConfig.CPNAME[CPDALI_GR_NB];
            public ControllerConfig.CPNAME[] dali_grtype2 = new ControllerConfig.CPNAME[CPDALI_TYPE_NB];
            public ControllerConfig.CPNAME[] calday = new ControllerConfig.CPNAME[CPCAL_DAY_NB];
            public ControllerConfig.CPNAME[] calweek = new ControllerConfig.CPNAME[CPCAL_WEEK_NB];
            public ControllerConfig.CPNAME[] calmonth = new ControllerConfig.CPNAME[CPCAL_MONTH_NB];
            public ControllerConfig.CPNAME[] daliscene = new ControllerConfig.CPNAME[CPDALISCENE_NB];
            public ControllerConfig.CPNAME[] ambcw = new ControllerConfig.CPNAME[CPAMBCW_NB];

        }

        /// <summary>
        /// Same arrays as CPDATA_SEN holding 32-byte comments, plus the single project comment
        /// stored before all others.
        /// </summary>
        public class CPDATA_SEC
        {
            public CPDATA_SEC()
            {
                int i;

                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    dali_gr[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDALI_TYPE_NB; i++)
                {
                    dali_grtype[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDMX_GR_NB; i++)
                {
                    dmx_gr[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDMX_TYPE_NB; i++)
                {
                    dmx_grtype[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCAPT_NB; i++)
                {
                    capt[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDALI_CAPT_NB; i++)
                {
                    dalicapt[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPPROJ_NB; i++)
                {
                    proj[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    projtype[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPPROJ_COLOR_NB; i++)
                {
                    projcolor[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPAMB_NB; i++)
                {
                    amb[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPAMB_LIST_NB; i++)
                {
                    amblist[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPSCNDYN_NB; i++)
                {
                    scndyn[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCOND_NB; i++)
                {
                    cond[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCOND_LIST_NB; i++)
                {
                    condlist[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    dali_gr2[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDALI_TYPE_NB; i++)
                {
                    dali_grtype2[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCAL_DAY_NB; i++)
                {
                    calday[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCAL_WEEK_NB; i++)
                {
                    calweek[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPCAL_MONTH_NB; i++)
                {
                    calmonth[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPDALISCENE_NB; i++)
                {
                    daliscene[i] = new ControllerConfig.CPCOMMENT();
                }
                for (i = 0; i < CPAMBCW_NB; i++)
                {
                    ambcw[i] = new ControllerConfig.CPCOMMENT();
                }

            }

            /// <summary>
            /// project is the first comment slot in cpse.
            /// </summary>
            public ControllerConfig.CPCOMMENT project = new ControllerConfig.CPCOMMENT();
            public ControllerConfig.CPCOMMENT[] dali_gr = new ControllerConfig.CPCOMMENT[CPDALI_GR_NB];
            public ControllerConfig.CPCOMMENT[] dali_grtype = new ControllerConfig.CPCOMMENT[CPDALI_TYPE_NB];
            public ControllerConfig.CPCOMMENT[] dmx_gr = new ControllerConfig.CPCOMMENT[CPDMX_GR_NB];
            public ControllerConfig.CPCOMMENT[] dmx_grtype = new ControllerConfig.CPCOMMENT[CPDMX_TYPE_NB];
            public ControllerConfig.CPCOMMENT[] capt = new ControllerConfig.CPCOMMENT[CPCAPT_NB];
            public ControllerConfig.CPCOMMENT[] dalicapt = new ControllerConfig.CPCOMMENT[CPDALI_CAPT_NB];
            public ControllerConfig.CPCOMMENT[] proj = new ControllerConfig.CPCOMMENT[CPPROJ_NB];
            public ControllerConfig.CPCOMMENT[] projtype = new ControllerConfig.CPCOMMENT[CPPROJ_TYPE_NBMAX];
            public ControllerConfig.CPCOMMENT[] projcolor = new ControllerConfig.CPCOMMENT[CPPROJ_COLOR_NB];
            public ControllerConfig.CPCOMMENT[] amb = new ControllerConfig.CPCOMMENT[CPAMB_NB];
            public ControllerConfig.CPCOMMENT[] amblist = new ControllerConfig.CPCOMMENT[CPAMB_LIST_NB];
            public ControllerConfig.CPCOMMENT[] scndyn = new ControllerConfig.CPCOMMENT[CPSCNDYN_NB];
            public ControllerConfig.CPCOMMENT[] cond = new ControllerConfig.CPCOMMENT[CPCOND_NB];
            public ControllerConfig.CPCOMMENT[] condlist = new ControllerConfig.CPCOMMENT[CPCOND_LIST_NB];
            public ControllerConfig.CPCOMMENT[] dali_gr2 = new ControllerConfig.CPCOMMENT[CPDALI_GR_NB];
            public ControllerConfig.CPCOMMENT[] dali_grtype2 = new ControllerConfig.CPCOMMENT[CPDALI_TYPE_NB];
            public ControllerConfig.CPCOMMENT[] calday = new ControllerConfig.CPCOMMENT[CPCAL_DAY_NB];
            public ControllerConfig.CPCOMMENT[] calweek = new ControllerConfig.CPCOMMENT[CPCAL_WEEK_NB];
            public ControllerConfig.CPCOMMENT[] calmonth = new ControllerConfig.CPCOMMENT[CPCAL_MONTH_NB];
            public ControllerConfig.CPCOMMENT[] daliscene = new ControllerConfig.CPCOMMENT[CPDALISCENE_NB];
            public ControllerConfig.CPCOMMENT[] ambcw = new ControllerConfig.CPCOMMENT[CPAMBCW_NB];
        }

        /// <summary>
        /// User settings copied into both cpuce and the EEPROM file: language, clock-change mode (a
        /// CPCHGTHIVETE_* value), location and 8 passwords.
        /// </summary>
        public class CPDATA_EEPROM_UCE
        {
            public byte ihm_langue;
            public byte chgthourenable;
            /// <summary>
            /// location is a struct field, so calls such as uce.location.UTC_inc() change the
            /// stored value in place.
            /// </summary>
            public ControllerConfig.CPASTROCOORD location;
            /// <summary>
            /// Passwords 0 to 3 and 4 to 7 are stored on either side of the location, in cpuce and
            /// in the EEPROM file alike.
            /// </summary>
            public uint[] password = new uint[8];

            public CPDATA_EEPROM_UCE()
            {
            }
        }

        /// <summary>
        /// Runtime settings kept in a fixed 528-byte file separate from the configuration file,
        /// together with the logic that applies the yearly clock changes to the UTC offset.
        /// </summary>
        public class CPDATA_EEPROM
        {
            public byte affoffset;
            public byte lcdcontrast;
            public byte broadcast;
            public byte ihmuserlevel;
            public byte ihmmenulevel;
            public byte ihmmenulevelinfo;
            public byte joffset_7;			// hiver : 7 jours avant changmt thiver
            public byte joffset_28;			// ete : 28 jours avant changmt hiver
            public ControllerConfig.CPRUN ihmrun;
            /// <summary>
            /// 32 run entries stored as type/nb byte pairs in the file.
            /// </summary>
            public ControllerConfig.CPRUN[] monirun = new ControllerConfig.CPRUN[32];
            /// <summary>
            /// One byte of CPCHGTHIVETE_* flag bits per year slot; the slot is (year − 2000) % 28.
            /// </summary>
            public byte[] hivete = new byte[ControllerConfig.CP_CHGTHIVETE_NB];		// 28 ans suffisent: 28 *forme * (def speciale/std) *hiver/ete
            /// <summary>
            /// Parallel counter arrays, stored as 122 two-byte values followed by 122 one-byte
            /// values.
            /// </summary>
            public ushort[] grcounters_1h = new ushort[122];
            public byte[] grcounters_1m = new byte[122];
            public ControllerConfig.CPDATA_EEPROM_UCE uce = new ControllerConfig.CPDATA_EEPROM_UCE();

            public static string pathEepromFile = @"\FlashDisk\CPeeprom.dat";

            public CPDATA_EEPROM()
            {
            }

            /// <summary>
            /// Serializes the settings into a 528-byte image and writes it to pathEepromFile: 18
            /// header bytes, 10 scalar bytes, 64 run bytes, 28 clock-change bytes, 366 counter
            /// bytes, 2 user bytes, 16 password bytes, 8 location bytes and 16 more password bytes
            /// (18 + 10 + 64 + 28 + 366 + 2 + 16 + 8 + 16 = 528). Returns 0; file errors reach the
            /// caller as exceptions.
            /// </summary>
            public int writetofile()
            {
                int size;
                byte[] bytesarray;
                int i, j;

                size = 528;		// A MODIFIER DS LE NOUVEAU WINCP
                bytesarray = new byte[size];

                // The header bytes come from the static name and version fields, which
                // readfromfile compares byte for byte.
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(name), 0, bytesarray, 0, 10);
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(version), 0, bytesarray, 10, 8);

                i = 18;
                bytesarray[i] = affoffset;
                bytesarray[1 + i] = lcdcontrast;
                bytesarray[2 + i] = broadcast;
                bytesarray[3 + i] = ihmuserlevel;
                bytesarray[4 + i] = ihmmenulevel;
                bytesarray[5 + i] = ihmmenulevelinfo;
                bytesarray[6 + i] = joffset_7;
                bytesarray[7 + i] = joffset_28;
                // The run is written type first, then nb, the order readfromfile restores.
                bytesarray[8 + i] = ihmrun.type;
                bytesarray[9 + i] = ihmrun.nb;
                i += 10;
                for (j = 0; j < 32; j++)
                {
                    bytesarray[2 * j + i] = monirun[j].type;
                    bytesarray[2 * j + 1 + i] = monirun[j].nb;
                }
                i += 2 * 32;
                for (j = 0; j < CP_CHGTHIVETE_NB; j++)
                {
                    bytesarray[j + i] = hivete[j];
                }
                i += CP_CHGTHIVETE_NB;
                for (j = 0; j < 122; j++)
                {
                    // Each counter is 2 bytes in machine byte order, little-endian on the usual
                    // platforms, matching BitConverter.ToUInt16 on read.
                    Buffer.BlockCopy(BitConverter.GetBytes(grcounters_1h[j]), 0, bytesarray, 2 * j + i, 2);
                }
                i += 122 * 2;
                for (j = 0; j < 122; j++)
                {
                    bytesarray[j + i] = grcounters_1m[j];
                }
                i += 122;

                // At this point i is 486: 18 + 10 + 64 + 28 + 244 + 122.
                bytesarray[i] = uce.ihm_langue;
                bytesarray[i + 1] = uce.chgthourenable;
                i += 2;
                for (j = 0; j < 4; j++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(uce.password[j]), 0, bytesarray, 4 * j + i, CPIHM_USERLEVEL);
                }
                // i advances by 16, four 4-byte passwords.
                i += 4 * CPIHM_USERLEVEL;
                bytesarray[i] = uce.location.latitude.sign;
                bytesarray[i + 1] = uce.location.latitude.deg;
                bytesarray[i + 2] = uce.location.latitude.min;
                bytesarray[i + 3] = uce.location.longitude.sign;
                bytesarray[i + 4] = uce.location.longitude.deg;
                bytesarray[i + 5] = uce.location.longitude.min;
                bytesarray[i + 6] = uce.location.UTCoffsetsign;
                bytesarray[i + 7] = uce.location.UTCoffset;
                i += 8;
                // After the location i is 512, so 4 × j + (i − 16) puts password 4 at byte 512 and
                // password 7 at bytes 524 to 527, the end of the 528-byte image.
                for (j = 4; j < 8; j++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(uce.password[j]), 0, bytesarray, 4 * j + (i - 16), CPIHM_USERLEVEL);	// la loc est avant les users : -16
                }

                // FileShare.None keeps other openers out while the 528 bytes are written from the
                // start of the file.
                using (FileStream myFileStream = new FileStream(pathEepromFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    myFileStream.Write(bytesarray, 0, size);
                    myFileStream.Flush();
                }

                return 0;
            }

            /// <summary>
            /// Loads the 528-byte settings file written by writetofile. Returns 1 when the file is
            /// missing, 2 when its length is not 528 or fewer than 18 bytes can be read, 3 when
            /// fewer than 528 bytes arrive or the 18-byte name and version header differs; on any
            /// nonzero return the fields keep their previous values. Returns 0 after restoring
            /// every field from the offsets writetofile uses.
            /// </summary>
            public int readfromfile()
            {
                int size;
                byte[] bytesarray;
                byte[] tmpname = new byte[10];	// /!!!!!\ ajust with size
                byte[] tmpversion = new byte[8];  // /!!!!!\ ajust with size
                int sizeread;
                int i, j;

                size = 528;	// A MODIFIER DS LE NOUVEAU WINCP
                bytesarray = new byte[size];


                if (!File.Exists(pathEepromFile))
                {
                    return (1);
                }

                using (FileStream myFileStream = new FileStream(pathEepromFile, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (myFileStream.Length != size)
                    {
                        myFileStream.Close();
                        return (2);
                    }
                    // The header is read first, so a short header returns 2 before the rest is
                    // read.
                    sizeread = myFileStream.Read(bytesarray, 0, 18);
                    if (sizeread < 18)
                    {
                        myFileStream.Close();
                        return (2);
                    }
                    // The rest of the image comes in one Read; a total below 528 returns 3 below.
                    sizeread += myFileStream.Read(bytesarray, 18, size - 18);
                    myFileStream.Close();
                }

                if (sizeread != size)
                {
                    return (3);
                }

                // The expected header bytes come from the same static strings writetofile uses.
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(name), 0, tmpname, 0, 10);
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(version), 0, tmpversion, 0, 8);
                for (i = 0; i < 10; i++)
                {
                    if (tmpname[i] != bytesarray[i])
                    {
                        return (3);
                    }
                }
                for (i = 0; i < 8; i++)
                {
                    if (tmpversion[i] != bytesarray[10 + i])
                    {
                        return (3);
                    }
                }

                i = 18;
                affoffset = bytesarray[i];
                lcdcontrast = bytesarray[1 + i];
                broadcast = bytesarray[2 + i];
                ihmuserlevel = bytesarray[3 + i];
                ihmmenulevel = bytesarray[4 + i];
                ihmmenulevelinfo = bytesarray[5 + i];
                joffset_7 = bytesarray[6 + i];
                joffset_28 = bytesarray[7 + i];
                ihmrun.type = bytesarray[8 + i];
                ihmrun.nb = bytesarray[9 + i];
                i += 10;
                for (j = 0; j < 32; j++)
                {
                    monirun[j].type = bytesarray[2 * j + i];
                    monirun[j].nb = bytesarray[2 * j + 1 + i];
                }
                i += 2 * 32;
                for (j = 0; j < CP_CHGTHIVETE_NB; j++)
                {
                    hivete[j] = bytesarray[j + i];
                }
                i += CP_CHGTHIVETE_NB;
                for (j = 0; j < 122; j++)
                {
                    grcounters_1h[j] = BitConverter.ToUInt16(bytesarray, 2 * j + i);
                }
                i += 122 * 2;
                for (j = 0; j < 122; j++)
                {
                    grcounters_1m[j] = bytesarray[j + i];
                }
                i += 122;

                uce.ihm_langue = bytesarray[i];
                uce.chgthourenable = bytesarray[i + 1];
                i += 2;
                for (j = 0; j < 4; j++)
                {
                    uce.password[j] = BitConverter.ToUInt32(bytesarray, 4 * j + i);
                }
                i += 4 * CPIHM_USERLEVEL;
                uce.location.latitude.sign = bytesarray[i];
                uce.location.latitude.deg = bytesarray[i + 1];
                uce.location.latitude.min = bytesarray[i + 2];
                uce.location.longitude.sign = bytesarray[i + 3];
                uce.location.longitude.deg = bytesarray[i + 4];
                uce.location.longitude.min = bytesarray[i + 5];
                uce.location.UTCoffsetsign = bytesarray[i + 6];
                uce.location.UTCoffset = bytesarray[i + 7];
                i += 8;
                // Same offset arithmetic as writetofile: password 4 starts right after the
                // location, at byte 512.
                for (j = 4; j < 8; j++)
                {
                    uce.password[j] = BitConverter.ToUInt32(bytesarray, 4 * j + (i - 16));
                }
                return 0;
            }

            /// <summary>
            /// Zeroes the scalar settings, run entries, clock-change flags, counters, passwords and
            /// language; uce.chgthourenable and uce.location keep their values, and nothing is
            /// written to the file.
            /// </summary>
            public void reinit()
            {
                int i;

                affoffset = 0;
                lcdcontrast = 0;
                broadcast = 0;
                ihmuserlevel = 0;
                ihmmenulevel = 0;
                ihmmenulevelinfo = 0;
                joffset_7 = 0;
                joffset_28 = 0;
                ihmrun.type = 0;
                ihmrun.nb = 0;
                for (i = 0; i < 32; i++)
                {
                    monirun[i].type = 0;
                    monirun[i].nb = 0;
                }
                for (i = 0; i < CP_CHGTHIVETE_NB; i++)
                {
                    hivete[i] = 0;
                }
                for (i = 0; i < 122; i++)
                {
                    grcounters_1h[i] = 0;
                }
                for (i = 0; i < 122; i++)
                {
                    grcounters_1m[i] = 0;
                }
                for (i = 0; i < 8; i++)
                {
                    uce.password[i] = 0;
                }
                uce.ihm_langue = 0;
            }

            /// <summary>
            /// Brings every year's clock-change flags and the UTC offset into line with the current
            /// system date; it does nothing unless uce.chgthourenable is DEF or SPEC. Slots before
            /// the current year get both flags set, later slots both cleared, and the current slot
            /// is set by comparing the date with that year's change dates. Each flag changed moves
            /// the offset one hour: +1 for summer set or winter cleared, −1 for winter set or
            /// summer cleared. datesys itself is not shifted.
            /// </summary>
            public void date_chgthivetemaj(ref ControllerConfig cp)
            {
                bool hivetechanged;
                byte i, j;

                hivetechanged = false;

                if ((uce.chgthourenable != ControllerConfig.CPCHGTHIVETE_DEF) && (uce.chgthourenable != ControllerConfig.CPCHGTHIVETE_SPEC))
                {
                    return;
                }

                // Slot of the current year in the 28-year cycle: 2030 gives 2, so slots 0 and 1
                // are treated as past and 3 to 27 as future.
                i = (byte)((Plant.Station.datesys.Year - 2000) % CP_CHGTHIVETE_NB);
                // annees precedentes : les deux changements sont passes
                for (j = 0; j < i; j++)
                {
                    // Setting the summer flag applies that change: UTC_inc raises the offset one
                    // hour and Plant.Station.UTC takes the new signed value, negated when
                    // UTCoffsetsign is nonzero.
                    if ((hivete[j] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) == 0)
                    {
                        hivete[j] |= ControllerConfig.CPCHGTHIVETE_TOETEMASK;
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                    // Setting the winter flag takes the hour back off with UTC_dec.
                    if ((hivete[j] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) == 0)
                    {
                        hivete[j] |= ControllerConfig.CPCHGTHIVETE_TOHIVERMASK;
                        uce.location.UTC_dec();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                }
                // annees suivantes : aucun changement n'est passe
                j = (byte)(i + 1);
                // Later slots must show no change applied, so each set flag is cleared and its
                // hour reversed.
                for (; j < CP_CHGTHIVETE_NB; j++)
                {
                    if ((hivete[j] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) != 0)
                    {
                        hivete[j] &= unchecked((byte)~ControllerConfig.CPCHGTHIVETE_TOETEMASK);
                        uce.location.UTC_dec();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                    if ((hivete[j] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) != 0)
                    {
                        hivete[j] &= unchecked((byte)~ControllerConfig.CPCHGTHIVETE_TOHIVERMASK);
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                }


                // actual is a copy of that year's dates: the built-in table for DEF, the
                // configured data_se dates for SPEC.
                ControllerConfig.CPCHGTHIVETEDATE actual;
                if (uce.chgthourenable == ControllerConfig.CPCHGTHIVETE_DEF)
                {
                    actual = chgthivetestandarddate[i];
                }
                else
                {
                    actual = cp.data_se.chgthivete.date[i];
                }
                // Compares (month, day, hour, minute) in order against the summer change and is
                // true strictly before it: for a change at month 3, day 28, 02:00, day 27 at 23:59
                // is before and day 28 at 02:00 is not.
                if ((Plant.Station.datesys.Month < actual.toetemonth) ||
                    ((Plant.Station.datesys.Month == actual.toetemonth) &&
                    ((Plant.Station.datesys.Day < actual.toeteday) ||
                    ((Plant.Station.datesys.Day == actual.toeteday) &&
                    ((Plant.Station.datesys.Hour < actual.toetehour) ||
                    ((Plant.Station.datesys.Hour == actual.toetehour) &&
                    (Plant.Station.datesys.Minute < actual.toetemin)))))))
                {// on est avant l'ete
                    // Before the summer change neither change has happened, so both flags are
                    // cleared and their hours reversed.
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) != 0)
                    {
                        hivete[i] &= unchecked((byte)~ControllerConfig.CPCHGTHIVETE_TOETEMASK);
                        uce.location.UTC_dec();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) != 0)
                    {
                        hivete[i] &= unchecked((byte)~ControllerConfig.CPCHGTHIVETE_TOHIVERMASK);
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                }
                else if ((Plant.Station.datesys.Month < actual.tohivermonth) ||
                    ((Plant.Station.datesys.Month == actual.tohivermonth) &&
                    ((Plant.Station.datesys.Day < actual.tohiverday) ||
                    ((Plant.Station.datesys.Day == actual.tohiverday) &&
                    ((Plant.Station.datesys.Hour < actual.tohiverhour) ||
                    ((Plant.Station.datesys.Hour == actual.tohiverhour) &&
                    (Plant.Station.datesys.Minute < actual.tohivermin)))))))
                {	// on est apres l'ete avant l'hiver
                    // Between the two changes only summer time applies: the summer flag is set (+1
                    // hour) and a set winter flag is cleared (+1 hour, undoing its −1).
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) == 0)
                    {
                        hivete[i] |= ControllerConfig.CPCHGTHIVETE_TOETEMASK;
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) != 0)
                    {
                        hivete[i] &= unchecked((byte)~ControllerConfig.CPCHGTHIVETE_TOHIVERMASK);
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                }
                else
                {	// on est apres l'hiver
                    // After the winter change both flags end up set; starting from neither set,
                    // the net change to the offset is zero.
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) == 0)
                    {
                        hivete[i] |= ControllerConfig.CPCHGTHIVETE_TOETEMASK;
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) == 0)
                    {
                        hivete[i] |= ControllerConfig.CPCHGTHIVETE_TOHIVERMASK;
                        uce.location.UTC_dec();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        hivetechanged = true;
                    }
                }

                // Any flag change ends here: the unchanged datesys goes to Plant.RTC.SetTime, the
                // flags are saved with writetofile, and astrocalc is called again with the new
                // offset.
                if (hivetechanged)
                {
                    Plant.RTC.SetTime(Plant.Station.datesys);
                    writetofile();
                    System.Threading.Thread.Sleep(1);
                    Plant.astro.astrocalc(Plant.Station.latitude, Plant.Station.longitude, Plant.Station.UTC, ref Plant.Station.datesys, ref Plant.Station.suntime);
                }
            }

            /// <summary>
            /// Applies the current year's clock changes once their moment has passed. Unlike
            /// date_chgthivetemaj it only sets flags, never clears them or looks at other years,
            /// and it also moves Plant.Station.datesys one hour with each change, forward for
            /// summer and back for winter. A flag already set blocks a repeat, so a second call in
            /// the same period changes nothing.
            /// </summary>
            public void date_chgthiveteeactualize(ref ControllerConfig cp)
            {
                bool hivetechanged;
                byte i;

                hivetechanged = false;

                if ((uce.chgthourenable != ControllerConfig.CPCHGTHIVETE_DEF) && (uce.chgthourenable != ControllerConfig.CPCHGTHIVETE_SPEC))
                {
                    return;
                }

                i = (byte)((Plant.Station.datesys.Year - 2000) % CP_CHGTHIVETE_NB);

                ControllerConfig.CPCHGTHIVETEDATE actual;
                if (uce.chgthourenable == ControllerConfig.CPCHGTHIVETE_DEF)
                {
                    actual = chgthivetestandarddate[i];
                }
                else
                {
                    actual = cp.data_se.chgthivete.date[i];
                }
                // True at or after the summer change (minute >= toetemin), the opposite of the
                // strict before-test in date_chgthivetemaj.
                if ((Plant.Station.datesys.Month > actual.toetemonth) ||
                    ((Plant.Station.datesys.Month == actual.toetemonth) &&
                    ((Plant.Station.datesys.Day > actual.toeteday) ||
                    ((Plant.Station.datesys.Day == actual.toeteday) &&
                    ((Plant.Station.datesys.Hour > actual.toetehour) ||
                    ((Plant.Station.datesys.Hour == actual.toetehour) &&
                    (Plant.Station.datesys.Minute >= actual.toetemin)))))))
                {// on est apres le passage a l'ete
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOETEMASK) == 0)
                    {
                        hivete[i] |= ControllerConfig.CPCHGTHIVETE_TOETEMASK;
                        uce.location.UTC_inc();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        // The system date jumps forward one hour along with the offset.
                        Plant.Station.datesys = Plant.Station.datesys.AddHours(1);
                        hivetechanged = true;
                    }
                }
                // Tested after the summer step, on the date that step may have moved; a date past
                // both changes with neither flag set gets both, a net shift of zero.
                if ((Plant.Station.datesys.Month > actual.tohivermonth) ||
                    ((Plant.Station.datesys.Month == actual.tohivermonth) &&
                    ((Plant.Station.datesys.Day > actual.tohiverday) ||
                    ((Plant.Station.datesys.Day == actual.tohiverday) &&
                    ((Plant.Station.datesys.Hour > actual.tohiverhour) ||
                    ((Plant.Station.datesys.Hour == actual.tohiverhour) &&
                    (Plant.Station.datesys.Minute >= actual.tohivermin)))))))
                {	// on est apres le passage a l'hiver
                    if ((hivete[i] & ControllerConfig.CPCHGTHIVETE_TOHIVERMASK) == 0)
                    {
                        hivete[i] |= ControllerConfig.CPCHGTHIVETE_TOHIVERMASK;
                        uce.location.UTC_dec();
                        Plant.Station.UTC = uce.location.UTCoffset;
                        if (uce.location.UTCoffsetsign != 0)
                        {
                            Plant.Station.UTC = (short)(-uce.location.UTCoffset);
                        }
                        // The winter change moves the system date back one hour.
                        Plant.Station.datesys = Plant.Station.datesys.AddHours(-1);
                        hivetechanged = true;
                    }
                }

                // As in date_chgthivetemaj: the shifted date goes to Plant.RTC.SetTime, the flags
                // are saved and astrocalc is called again.
                if (hivetechanged)
                {
                    Plant.RTC.SetTime(Plant.Station.datesys);
                    writetofile();
                    System.Threading.Thread.Sleep(1);
                    Plant.astro.astrocalc(Plant.Station.latitude, Plant.Station.longitude, Plant.Station.UTC, ref Plant.Station.datesys, ref Plant.Station.suntime);
                }
            }
        }
        /// <summary>
        /// Static header bytes for the configuration file, filled when an instance is constructed.
        /// </summary>
        public class Wincpfileheader
        {
            static public byte[] wincpversion = new byte[12];
            static public byte[] pilotetype = new byte[21];
            static public byte checksum;

            public Wincpfileheader()
            {
                // 11 characters fill bytes 0 to 10, and byte 11 is zeroed below.
                Buffer.BlockCopy(Encoding.UTF8.GetBytes("WIN_CP 01.1"), 0, wincpversion, 0, 11);
                wincpversion[11] = 0;	// strings must have their 11 bytes full with the 0
                Buffer.BlockCopy(Encoding.UTF8.GetBytes("MODULO_DAL1    V01.1"), 0, pilotetype, 0, 20);
                pilotetype[20] = 0;		// for transparency for the following functions
                // checksum is the byte sum of the 12 version bytes and the first 20 pilotetype
                // bytes, wrapping modulo 256; pilotetype[20] is 0 and would add nothing.
                checksum = 0;			// byte sum 
                for (int i = 0; i < 12; i++)
                {
                    checksum += wincpversion[i];
                }
                for (int i = 0; i < 20; i++)
                {
                    checksum += pilotetype[i];
                }
            }
        }

        /// <summary>
        /// The 64-byte file-configuration block at the start of cpflash: 20 + 16 version bytes,
        /// nine 2-byte counts at 36 to 53, cpmode at 54, softversionused at 55 and 8 reserved
        /// bytes.
        /// </summary>
        public class CPFileconf
        {
            // hardversion et softversion
            public byte[] hardversion = new byte[20];
            public byte[] softversion = new byte[16];
            /// <summary>
            /// Number of 64-byte info blocks; the readers accept 6, 7 or 8.
            /// </summary>
            public ushort cpinfoblocnb;
            public ushort cpinfoitemnb;
            /// <summary>
            /// Count of 64-byte structure blocks after the info blocks.
            /// </summary>
            public ushort cpstructblocnb;
            /// <summary>
            /// A byte count for the schedule section, rounded up to 64 when locating what follows.
            /// </summary>
            public ushort cpstructseblocnb;
            /// <summary>
            /// Slot counts for names (16 bytes each) and comments (32 bytes each).
            /// </summary>
            public ushort cpstructsenblocnb;
            public ushort cpstructsecblocnb;
            public ushort cpstructuceblocnb;
            public ushort cpstructdaliblocnb;
            public ushort cpstructdmxblocnb;
            public byte cpmode;
            public byte softversionused;
            public byte[] reserved = new byte[8];

            public int to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                Buffer.BlockCopy(hardversion, 0, bytesarray, offsetarray, 20);
                Buffer.BlockCopy(softversion, 0, bytesarray, offsetarray + 20, 16);
                // Counts are written with BitConverter, so they are in machine byte order,
                // little-endian on the usual platforms.
                Buffer.BlockCopy(BitConverter.GetBytes(cpinfoblocnb), 0, bytesarray, offsetarray + 36, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpinfoitemnb), 0, bytesarray, offsetarray + 38, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructblocnb), 0, bytesarray, offsetarray + 40, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructseblocnb), 0, bytesarray, offsetarray + 42, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructsenblocnb), 0, bytesarray, offsetarray + 44, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructsecblocnb), 0, bytesarray, offsetarray + 46, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructuceblocnb), 0, bytesarray, offsetarray + 48, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructdaliblocnb), 0, bytesarray, offsetarray + 50, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(cpstructdmxblocnb), 0, bytesarray, offsetarray + 52, 2);
                bytesarray[offsetarray + 54] = cpmode;
                bytesarray[offsetarray + 55] = softversionused;
                Buffer.BlockCopy(reserved, 0, bytesarray, offsetarray + 56, 8);
                return 64;
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                Buffer.BlockCopy(bytesarray, offsetarray, hardversion, 0, 20);
                Buffer.BlockCopy(bytesarray, offsetarray + 20, softversion, 0, 16);
                cpinfoblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 36);
                cpinfoitemnb = BitConverter.ToUInt16(bytesarray, offsetarray + 38);
                cpstructblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 40);
                cpstructseblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 42);
                cpstructsenblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 44);
                cpstructsecblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 46);
                cpstructuceblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 48);
                cpstructdaliblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 50);
                cpstructdmxblocnb = BitConverter.ToUInt16(bytesarray, offsetarray + 52);
                cpmode = bytesarray[offsetarray + 54];
                softversionused = bytesarray[offsetarray + 55];
                Buffer.BlockCopy(bytesarray, offsetarray + 56, reserved, 0, 8);
            }

            public void actualize()
            {
            }
        }

        /// <summary>
        /// The 29 info items, four per 64-byte info block in field order (block N holds items 4N to
        /// 4N + 3), the last block holding only ambcw.
        /// </summary>
        public class CPINFODATA
        {
            public CPInfoItem daligrtp = new CPInfoItem();
            public CPInfoItem dalibal = new CPInfoItem();
            public CPInfoItem dmxgrtp = new CPInfoItem();
            public CPInfoItem dmxchannel = new CPInfoItem();
            public CPInfoItem capt32 = new CPInfoItem();
            public CPInfoItem dalicapt8 = new CPInfoItem();
            public CPInfoItem projset = new CPInfoItem();
            public CPInfoItem projtype = new CPInfoItem();
            public CPInfoItem projcolor16 = new CPInfoItem();
            public CPInfoItem amb = new CPInfoItem();
            public CPInfoItem amblist4 = new CPInfoItem();
            public CPInfoItem scndyn = new CPInfoItem();
            public CPInfoItem cond = new CPInfoItem();
            public CPInfoItem condlist4 = new CPInfoItem();
            public CPInfoItem daligrtp2 = new CPInfoItem();
            public CPInfoItem dalibal2 = new CPInfoItem();
            public CPInfoItem calday = new CPInfoItem();
            public CPInfoItem calweek = new CPInfoItem();
            public CPInfoItem calmonth = new CPInfoItem();
            public CPInfoItem calyear = new CPInfoItem();
            public CPInfoItem screenline = new CPInfoItem();
            public CPInfoItem userrun = new CPInfoItem();
            public CPInfoItem planproj = new CPInfoItem();
            public CPInfoItem chgthivete = new CPInfoItem();
            public CPInfoItem daliscenepos = new CPInfoItem();
            public CPInfoItem daliscene = new CPInfoItem();
            public CPInfoItem winsoft = new CPInfoItem();
            public CPInfoItem daliscene2 = new CPInfoItem();
            public CPInfoItem ambcw = new CPInfoItem();

            public CPINFODATA()
            {
            }

            public bool to64bytesarray(byte[] bytesarray, int offsetarray, int N)
            {
                switch (N)
                {
                    // Any N outside 0 to 7 writes nothing and returns false; block 7 fills only
                    // its first 16 bytes, leaving the other 48 as they were in the array.
                    default:
                        return (false);
                    case 0:
                        daligrtp.to16bytesarray(bytesarray, offsetarray);
                        dalibal.to16bytesarray(bytesarray, offsetarray + 16);
                        dmxgrtp.to16bytesarray(bytesarray, offsetarray + 32);
                        dmxchannel.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 1:
                        capt32.to16bytesarray(bytesarray, offsetarray);
                        dalicapt8.to16bytesarray(bytesarray, offsetarray + 16);
                        projset.to16bytesarray(bytesarray, offsetarray + 32);
                        projtype.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 2:
                        projcolor16.to16bytesarray(bytesarray, offsetarray);
                        amb.to16bytesarray(bytesarray, offsetarray + 16);
                        amblist4.to16bytesarray(bytesarray, offsetarray + 32);
                        scndyn.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 3:
                        cond.to16bytesarray(bytesarray, offsetarray);
                        condlist4.to16bytesarray(bytesarray, offsetarray + 16);
                        daligrtp2.to16bytesarray(bytesarray, offsetarray + 32);
                        dalibal2.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 4:
                        calday.to16bytesarray(bytesarray, offsetarray);
                        calweek.to16bytesarray(bytesarray, offsetarray + 16);
                        calmonth.to16bytesarray(bytesarray, offsetarray + 32);
                        calyear.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 5:
                        screenline.to16bytesarray(bytesarray, offsetarray);
                        userrun.to16bytesarray(bytesarray, offsetarray + 16);
                        planproj.to16bytesarray(bytesarray, offsetarray + 32);
                        chgthivete.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 6:
                        daliscenepos.to16bytesarray(bytesarray, offsetarray);
                        daliscene.to16bytesarray(bytesarray, offsetarray + 16);
                        winsoft.to16bytesarray(bytesarray, offsetarray + 32);
                        daliscene2.to16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 7:
                        ambcw.to16bytesarray(bytesarray, offsetarray);
                        return (true);
                }
            }

            /// <summary>
            /// Mirror of to64bytesarray: the same items per N at the same offsets.
            /// </summary>
            public bool from64bytesarray(byte[] bytesarray, int offsetarray, int N)
            {
                switch (N)
                {
                    default:
                        return (false);
                    case 0:
                        daligrtp.from16bytesarray(bytesarray, offsetarray);
                        dalibal.from16bytesarray(bytesarray, offsetarray + 16);
                        dmxgrtp.from16bytesarray(bytesarray, offsetarray + 32);
                        dmxchannel.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 1:
                        capt32.from16bytesarray(bytesarray, offsetarray);
                        dalicapt8.from16bytesarray(bytesarray, offsetarray + 16);
                        projset.from16bytesarray(bytesarray, offsetarray + 32);
                        projtype.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 2:
                        projcolor16.from16bytesarray(bytesarray, offsetarray);
                        amb.from16bytesarray(bytesarray, offsetarray + 16);
                        amblist4.from16bytesarray(bytesarray, offsetarray + 32);
                        scndyn.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 3:
                        cond.from16bytesarray(bytesarray, offsetarray);
                        condlist4.from16bytesarray(bytesarray, offsetarray + 16);
                        daligrtp2.from16bytesarray(bytesarray, offsetarray + 32);
                        dalibal2.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 4:
                        calday.from16bytesarray(bytesarray, offsetarray);
                        calweek.from16bytesarray(bytesarray, offsetarray + 16);
                        calmonth.from16bytesarray(bytesarray, offsetarray + 32);
                        calyear.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 5:
                        screenline.from16bytesarray(bytesarray, offsetarray);
                        userrun.from16bytesarray(bytesarray, offsetarray + 16);
                        planproj.from16bytesarray(bytesarray, offsetarray + 32);
                        chgthivete.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 6:
                        daliscenepos.from16bytesarray(bytesarray, offsetarray);
                        daliscene.from16bytesarray(bytesarray, offsetarray + 16);
                        winsoft.from16bytesarray(bytesarray, offsetarray + 32);
                        daliscene2.from16bytesarray(bytesarray, offsetarray + 48);
                        return (true);
                    case 7:
                        ambcw.from16bytesarray(bytesarray, offsetarray);
                        return (true);
                }
            }

            /// <summary>
            /// One 16-byte info entry of eight 2-byte fields: the item count, its offset in the
            /// structure blocks (in 64-byte blocks), in the schedule section (bytes), in the name
            /// and comment sections (slots), then three more offsets that the code here sets to 0
            /// or leaves as they are.
            /// </summary>
            public class CPInfoItem
            {
                /// <summary>
                /// nb sizes the loops and sections everywhere; cpdataarraysToclass checks it
                /// against the capacity constants.
                /// </summary>
                public ushort nb;
                public ushort offset;
                public ushort offsetSE;
                public ushort offsetSEN;
                public ushort offsetSEC;
                public ushort offsetUCE;
                public ushort offsetDALI;
                public ushort offsetDMX;

                public void to16bytesarray(byte[] bytesarray, int offsetarray)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(nb), 0, bytesarray, offsetarray + 0, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, bytesarray, 2 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetSE), 0, bytesarray, 4 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetSEN), 0, bytesarray, 6 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetSEC), 0, bytesarray, 8 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetUCE), 0, bytesarray, 10 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetDALI), 0, bytesarray, 12 + offsetarray, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(offsetDMX), 0, bytesarray, 14 + offsetarray, 2);
                }

                public void from16bytesarray(byte[] bytesarray, int offsetarray)
                {
                    nb = BitConverter.ToUInt16(bytesarray, offsetarray);
                    offset = BitConverter.ToUInt16(bytesarray, 2 + offsetarray);
                    offsetSE = BitConverter.ToUInt16(bytesarray, 4 + offsetarray);
                    offsetSEN = BitConverter.ToUInt16(bytesarray, 6 + offsetarray);
                    offsetSEC = BitConverter.ToUInt16(bytesarray, 8 + offsetarray);
                    offsetUCE = BitConverter.ToUInt16(bytesarray, 10 + offsetarray);
                    offsetDALI = BitConverter.ToUInt16(bytesarray, 12 + offsetarray);
                    offsetDMX = BitConverter.ToUInt16(bytesarray, 14 + offsetarray);
                }
            }
        }

        /// <summary>
        /// 16-byte group type record shared by DALI and DMX: value range, a format byte, 9
        /// calibration bytes and 4 reserved bytes.
        /// </summary>
        public class CPGRTYPE
        {
            public byte valmin;
            public byte valmax;
            public byte format;
            public byte[] calibration = new byte[9];
            public byte[] reserved = new byte[4];

            public CPGRTYPE()
            {
                int i;

                // Defaults cover the range 1 to 254 with calibration points 0, 10, …, 80.
                valmin = 1;
                valmax = 254;
                format = 0;
                for (i = 0; i < 9; i++)
                {
                    calibration[i] = (byte)(i * 10);
                }
                for (i = 0; i < 4; i++)
                {
                    reserved[i] = 0;
                }
            }

            /// <summary>
            /// nb selects the 16-byte slot within a block, so type 2 of a block is written at
            /// offsetarray + 32.
            /// </summary>
            public void to16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                bytesarray[offsetarray + 16 * nb + 0] = valmin;
                bytesarray[offsetarray + 16 * nb + 1] = valmax;
                bytesarray[offsetarray + 16 * nb + 2] = format;
                Buffer.BlockCopy(calibration, 0, bytesarray, offsetarray + 16 * nb + 3, 9);
                Buffer.BlockCopy(reserved, 0, bytesarray, offsetarray + 16 * nb + 12, 4);
            }

            public void from16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                valmin = bytesarray[offsetarray + 16 * nb + 0];
                valmax = bytesarray[offsetarray + 16 * nb + 1];
                format = bytesarray[offsetarray + 16 * nb + 2];
                Buffer.BlockCopy(bytesarray, offsetarray + 16 * nb + 3, calibration, 0, 9);
                Buffer.BlockCopy(bytesarray, offsetarray + 16 * nb + 12, reserved, 0, 4);
            }
        }

        /// <summary>
        /// 4-byte group record; sixteen of them fill one block.
        /// </summary>
        public class CPDALIGR
        {
            public byte type;
            public byte defaultvalue;
            public byte projchaffect;
            public byte reserved;

            public CPDALIGR()
            {
                type = 0;
                // Default value 254, the top of CPGRTYPE's default range.
                defaultvalue = 254;
                projchaffect = 0;
                reserved = 0;
            }

            public void to4bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                bytesarray[offsetarray + 4 * nb + 0] = type;
                bytesarray[offsetarray + 4 * nb + 1] = defaultvalue;
                bytesarray[offsetarray + 4 * nb + 2] = projchaffect;
                bytesarray[offsetarray + 4 * nb + 3] = reserved;
            }

            public void from4bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                type = bytesarray[offsetarray + 4 * nb + 0];
                defaultvalue = bytesarray[offsetarray + 4 * nb + 1];
                projchaffect = bytesarray[offsetarray + 4 * nb + 2];
                reserved = bytesarray[offsetarray + 4 * nb + 3];
            }
        }

        /// <summary>
        /// 16 DALI groups and 16 types laid out over 5 blocks: block 0 holds the groups, blocks 1
        /// to 4 four types each.
        /// </summary>
        public class CPDALIGRTP
        {
            public ControllerConfig.CPDALIGR[] gr = new ControllerConfig.CPDALIGR[CPDALI_GR_NB];
            public ControllerConfig.CPGRTYPE[] type = new ControllerConfig.CPGRTYPE[CPDALI_TYPE_NB];		// les types dali sont differents de ceux dmx

            public CPDALIGRTP()
            {
                int i;
                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    gr[i] = new CPDALIGR();
                }
                for (i = 0; i < CPDALI_TYPE_NB; i++)
                {
                    type[i] = new CPGRTYPE();
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray, int blocnb)
            {
                int i;

                switch (blocnb)
                {
                    // Block numbers outside 0 to 4 write nothing.
                    default:
                        break;
                    case 0:
                        for (i = 0; i < CPDALI_GR_NB; i++)
                        {
                            gr[i].to4bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        for (i = 0; i < 4; i++)
                        {
                            // Block b holds types 4(b − 1) to 4(b − 1) + 3, so block 3 writes
                            // types 8 to 11.
                            type[i + 4 * (blocnb - 1)].to16bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray, int blocnb)
            {
                int i;

                switch (blocnb)
                {
                    default:
                        break;
                    case 0:
                        for (i = 0; i < CPDALI_GR_NB; i++)
                        {
                            gr[i].from4bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        for (i = 0; i < 4; i++)
                        {
                            type[i + 4 * (blocnb - 1)].from16bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// 64 ballast entries, each a 16-bit mask of the DALI groups it belongs to, split over two
        /// 64-byte blocks of 32.
        /// </summary>
        public class CPDALIBAL
        {
            public ushort[] grval = new ushort[CPDALI_BAL_NB];

            public CPDALIBAL()
            {
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;
                for (i = 0; i < 32; i++)
                {
                    // Block nb holds entries 32 × nb to 32 × nb + 31, 2 bytes each.
                    Buffer.BlockCopy(BitConverter.GetBytes(grval[32 * nb + i]), 0, bytesarray, offsetarray + 2 * i, 2);
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;
                for (i = 0; i < 32; i++)
                {
                    grval[32 * nb + i] = BitConverter.ToUInt16(bytesarray, offsetarray + 2 * i);
                }
            }

            // fonction utilisee pour faire le traitement pour le directcde
            public ushort getgrval(int balnb)
            {
                // Returns 0 when the ballast has no group bit, 17 when it has more than one, else
                // the group number plus 1: mask 0x0020 gives 6, mask 0x0030 gives 17. balnb must
                // be below 64.
                int i;
                ushort typelum = 0;
                ushort typecnt = 0;
                ushort[] mask = { 0x0001, 0x0002, 0x0004
                , 0x0008, 0x0010, 0x0020, 0x0040, 0x0080
                , 0x0100, 0x0200, 0x0400, 0x0800, 0x1000, 0x2000
                , 0x4000, 0x8000};

                for (i = 0; i < CPDALI_GR_NB; i++)
                {
                    if ((grval[balnb] & mask[i]) != 0)
                    {
                        typelum = (ushort)i;
                        typecnt++;
                    }
                }
                if (typecnt == 0)
                {
                    return (0);
                }
                if (typecnt != 1)
                {
                    return (17);		// multi gr
                }
                return ((ushort)(typelum + 1));
            }


            /// <summary>
            /// Makes the ballast a member of one group only by replacing its whole mask; a group
            /// number of 16 or more clears it, and an address of 64 or more is ignored.
            /// </summary>
            public void setsinglegr(byte adr, byte grnb)
            {
                ushort[] mask = { 0x0001, 0x0002, 0x0004
                , 0x0008, 0x0010, 0x0020, 0x0040, 0x0080
                , 0x0100, 0x0200, 0x0400, 0x0800, 0x1000, 0x2000
                , 0x4000, 0x8000};

                if (adr < CPDALI_BAL_NB)
                {
                    if (grnb < CPDALI_GR_NB)
                    {
                        grval[adr] = mask[grnb];
                    }
                    else
                    {
                        grval[adr] = 0;
                    }
                }
            }

        }

        /// <summary>
        /// 2-byte DMX group record; nb selects the pair within a block.
        /// </summary>
        public class CPDMXGR
        {
            public byte type;
            public byte projchaffect;

            public void to2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                bytesarray[offsetarray + 2 * nb + 0] = type;
                bytesarray[offsetarray + 2 * nb + 1] = projchaffect;
            }

            public void from2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                type = bytesarray[offsetarray + 2 * nb + 0];
                projchaffect = bytesarray[offsetarray + 2 * nb + 1];
            }
        }

        /// <summary>
        /// 90 DMX groups and 16 types over 7 blocks: groups 0 to 31, 32 to 63, then 64 to 89
        /// followed by 12 reserved bytes, then four blocks of four types.
        /// </summary>
        public class CPDMXGRTP
        {
            public ControllerConfig.CPDMXGR[] gr = new ControllerConfig.CPDMXGR[CPDMX_GR_NB];
            public byte[] reserved = new byte[12];
            public ControllerConfig.CPGRTYPE[] type = new ControllerConfig.CPGRTYPE[CPDMX_TYPE_NB];

            public CPDMXGRTP()
            {
                int i;
                for (i = 0; i < CPDMX_GR_NB; i++)
                {
                    gr[i] = new CPDMXGR();
                }
                for (i = 0; i < 12; i++)
                {
                    reserved[i] = 0;
                }
                for (i = 0; i < CPDMX_TYPE_NB; i++)
                {
                    type[i] = new CPGRTYPE();
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                switch (nb)
                {
                    default:
                        break;
                    case 0:
                        for (i = 0; i < 32; i++)
                        {
                            gr[i].to2bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 1:
                        for (i = 0; i < 32; i++)
                        {
                            gr[32 + i].to2bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 2:
                        // 26 groups take 52 bytes, and the reserved bytes fill 52 to 63.
                        for (i = 0; i < 26; i++)
                        {
                            gr[64 + i].to2bytesarray(bytesarray, offsetarray, i);
                        }
                        for (i = 0; i < 12; i++)
                        {
                            bytesarray[offsetarray + 52 + i] = reserved[i];
                        }
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        for (i = 0; i < 4; i++)
                        {
                            // Block nb holds types 4(nb − 3) to 4(nb − 3) + 3, so block 6 covers
                            // types 12 to 15.
                            type[4 * (nb - 3) + i].to16bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                switch (nb)
                {
                    default:
                        break;
                    case 0:
                        for (i = 0; i < 32; i++)
                        {
                            gr[i].from2bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 1:
                        for (i = 0; i < 32; i++)
                        {
                            gr[32 + i].from2bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                    case 2:
                        for (i = 0; i < 26; i++)
                        {
                            gr[64 + i].from2bytesarray(bytesarray, offsetarray, i);
                        }
                        for (i = 0; i < 12; i++)
                        {
                            reserved[i] = bytesarray[offsetarray + 52 + i];
                        }
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        for (i = 0; i < 4; i++)
                        {
                            type[4 * (nb - 3) + i].from16bytesarray(bytesarray, offsetarray, i);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 2-byte DMX channel record: a group number and a default value.
        /// </summary>
        public class CPMXCHANNEL
        {
            public byte gr;
            public byte valdefault;

            public void to2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                bytesarray[offsetarray + 2 * nb + 0] = gr;
                bytesarray[offsetarray + 2 * nb + 1] = valdefault;
            }

            public void from2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                gr = bytesarray[offsetarray + 2 * nb + 0];
                valdefault = bytesarray[offsetarray + 2 * nb + 1];
            }
        }

        /// <summary>
        /// 216 channels over 7 blocks of up to 32; block 6 holds channels 192 to 215 in its first
        /// 48 bytes.
        /// </summary>
        public class CPDMXCHANNELARRAY
        {
            public ControllerConfig.CPMXCHANNEL[] grval = new ControllerConfig.CPMXCHANNEL[CPDMX_CHANNEL_NB];			// add 3.0
            public byte[] reserved = new byte[16];			// add 3.0

            public CPDMXCHANNELARRAY()
            {
                int i;

                for (i = 0; i < CPDMX_CHANNEL_NB; i++)
                {
                    grval[i] = new CPMXCHANNEL();			// add 3.0
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray, int blocnb)
            {
                int i;

                if (blocnb < 7)
                {
                    // The bound on 32 × blocnb + i stops block 6 after 24 channels.
                    for (i = 0; i < 32 && (32 * blocnb + i) < CPDMX_CHANNEL_NB; i++)
                    {
                        grval[32 * blocnb + i].to2bytesarray(bytesarray, offsetarray, i);
                    }
                }
                // The last 16 bytes of block 6 are written as zeros.
                if (blocnb == 6)
                {
                    for (i = 0; i < 16; i++)
                    {
                        bytesarray[offsetarray + 48 + i] = 0;
                    }
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray, int blocnb)
            {
                int i;

                if (blocnb < 7)
                {
                    for (i = 0; i < 32 && (32 * blocnb + i) < CPDMX_CHANNEL_NB; i++)
                    {
                        grval[32 * blocnb + i].from2bytesarray(bytesarray, offsetarray, i);
                    }
                }
                // On read those 16 bytes are not copied; reserved is zeroed instead.
                if (blocnb == 6)
                {
                    for (i = 0; i < 16; i++)
                    {
                        reserved[i] = 0;
                    }
                }
            }

        }

        /// <summary>
        /// 2-byte sensor record; 32 of them fill one block in CPCAPTARRAY.
        /// </summary>
        public class CPCAPT
        {
            public byte id;
            public byte mask;

            public void to2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                bytesarray[offsetarray + 2 * nb + 0] = id;
                bytesarray[offsetarray + 2 * nb + 1] = mask;
            }

            public void from2bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                id = bytesarray[offsetarray + 2 * nb + 0];
                mask = bytesarray[offsetarray + 2 * nb + 1];
            }
        }

        public class CPCAPTARRAY
        {
            public ControllerConfig.CPCAPT[] cpcapt = new ControllerConfig.CPCAPT[CPCAPT_NB];

            public CPCAPTARRAY()
            {
                int i;

                for (i = 0; i < CPCAPT_NB; i++)
                {
                    cpcapt[i] = new CPCAPT();
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPCAPT_NB; i++)
                {
                    cpcapt[i].to2bytesarray(bytesarray, offsetarray, i);
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPCAPT_NB; i++)
                {
                    cpcapt[i].from2bytesarray(bytesarray, offsetarray, i);
                }
            }
        }

        /// <summary>
        /// 8-byte DALI sensor record: address, a 2-byte type at offset 1 in machine byte order, 4
        /// parameter bytes and a reserved byte; 8 records fill a block.
        /// </summary>
        public class CPDALICAPT
        {
            public byte adr;
            public ushort type;
            public byte[] param = new byte[4];
            public byte reserved;

            public void to8bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;
                bytesarray[offsetarray + 8 * nb + 0] = adr;		// old Dali addr
                Buffer.BlockCopy(BitConverter.GetBytes(type), 0, bytesarray, offsetarray + 8 * nb + 1, 2);
                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + 8 * nb + 3 + i] = param[i];
                }
                bytesarray[offsetarray + 8 * nb + 7] = reserved;
            }

            public void from8bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;
                adr = bytesarray[offsetarray + 8 * nb + 0];
                type = BitConverter.ToUInt16(bytesarray, offsetarray + 8 * nb + 1);
                for (i = 0; i < 4; i++)
                {
                    param[i] = bytesarray[offsetarray + 8 * nb + 3 + i];
                }
                reserved = bytesarray[offsetarray + 8 * nb + 7];
            }
        }

        public class CPDALICAPTARRAY
        {
            public ControllerConfig.CPDALICAPT[] cpdalicapt = new ControllerConfig.CPDALICAPT[CPDALI_CAPT_NB];

            public CPDALICAPTARRAY()
            {
                int i;

                for (i = 0; i < CPDALI_CAPT_NB; i++)
                {
                    cpdalicapt[i] = new CPDALICAPT();
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPDALI_CAPT_NB; i++)
                {
                    cpdalicapt[i].to8bytesarray(bytesarray, offsetarray, i);
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPDALI_CAPT_NB; i++)
                {
                    cpdalicapt[i].from8bytesarray(bytesarray, offsetarray, i);
                }
            }
        }

        /// <summary>
        /// One block: bytes 0 to 31 give the projection type of each of 32 projections, bytes 32 to
        /// 63 the projtypechannelsnb array, the opposite of the field order.
        /// </summary>
        public class CPPROJSET
        {
            public byte[] projtypechannelsnb = new byte[CPPROJ_TYPE_NBMAX];//32
            /// <summary>
            /// projtype[p] is the type index that proj_getindexcolor uses to locate projection p's
            /// colors.
            /// </summary>
            public byte[] projtype = new byte[CPPROJ_TYPE_NBMAX];

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    bytesarray[offsetarray + i] = projtype[i];
                }
                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    bytesarray[offsetarray + CPPROJ_TYPE_NBMAX + i] = projtypechannelsnb[i];
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    projtype[i] = bytesarray[offsetarray + i];
                }
                for (i = 0; i < CPPROJ_TYPE_NBMAX; i++)
                {
                    projtypechannelsnb[i] = bytesarray[offsetarray + CPPROJ_TYPE_NBMAX + i];
                }
            }
        }

        /// <summary>
        /// 16-byte schedule record per projection type: four 4-byte values kept private and reached
        /// only through the byte conversion.
        /// </summary>
        public class CPPROJTYPE_SE
        {
            private uint[] color = new uint[4];

            public void to16bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 4; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(color[i]), 0, bytesarray, offsetarray + 4 * i, 4);
                }
            }

            public void from16bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 4; i++)
                {
                    color[i] = BitConverter.ToUInt32(bytesarray, offsetarray + 4 * i);
                }
            }
        }

        /// <summary>
        /// 4-byte color record, packed back to back in the structure area, projcolor16.nb per
        /// projection type.
        /// </summary>
        public class CPPROJCOLOR
        {
            public byte[] value = new byte[4];   // 0:null 1-254:gamme 255:invariant


            public void to4bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + 4 * nb + i] = value[i];
                }
            }

            public void from4bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    value[i] = bytesarray[offsetarray + 4 * nb + i];
                }
            }

        }

        /// <summary>
        /// 64-byte ambiance: 4 validity bytes, 32 projection values, a 2-byte prog at 36, four
        /// setting bytes at 38 to 41 and 22 reserved bytes.
        /// </summary>
        public class CPAMB
        {
            /// <summary>
            /// Bit n of this 32-bit set marks projection n: byte n &gt;&gt; 3, bit n &amp; 7, which
            /// is how CP_romisprojvalid reads it.
            /// </summary>
            public byte[] projvalid = new byte[4];
            public byte[] proj = new byte[32];
            public ushort prog;
            public byte pasv_detect;		// - addr detection inter (eg DALI)
            public byte asvvalue;
            public byte asvsensitivity;
            public byte hysteresysonoff;
            public byte[] reserved = new byte[22];


            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + i] = projvalid[i];
                }
                for (i = 0; i < 32; i++)
                {
                    bytesarray[offsetarray + 4 + i] = proj[i];
                }
                Buffer.BlockCopy(BitConverter.GetBytes(prog), 0, bytesarray, offsetarray + 36, 2);
                bytesarray[offsetarray + 38] = pasv_detect;
                bytesarray[offsetarray + 39] = asvvalue;
                bytesarray[offsetarray + 40] = asvsensitivity;
                bytesarray[offsetarray + 41] = hysteresysonoff;
                for (i = 0; i < 22; i++)
                {
                    bytesarray[offsetarray + 42 + i] = reserved[i];
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    projvalid[i] = bytesarray[offsetarray + i];
                }
                for (i = 0; i < 32; i++)
                {
                    proj[i] = bytesarray[offsetarray + 4 + i];
                }
                prog = BitConverter.ToUInt16(bytesarray, offsetarray + 36);
                pasv_detect = bytesarray[offsetarray + 38];
                asvvalue = bytesarray[offsetarray + 39];
                asvsensitivity = bytesarray[offsetarray + 40];
                hysteresysonoff = bytesarray[offsetarray + 41];
                for (i = 0; i < 22; i++)
                {
                    reserved[i] = bytesarray[offsetarray + 42 + i];
                }
            }

            public bool isprojvalid(int projnb)
            {
                // Reads the 4 bytes as one uint in machine byte order; on little-endian platforms
                // mask bit n matches bit n & 7 of byte n >> 3. projnb must be 0 to 31 to index the
                // mask table.
                if ((BitConverter.ToUInt32(projvalid, 0) & CP_mask32bitsOn[projnb]) != 0)
                {
                    return (true);
                }

                return (false);
            }

        }

        /// <summary>
        /// 16 ambiance numbers, one byte each; nb selects a 16-byte slot, and the callers here pass
        /// 0 with the record's own offset.
        /// </summary>
        public class CPAMBLIST
        {
            public byte[] amb = new byte[CP_SCNAMBLIST_MAXAMBLIST];

            public void to16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < CP_SCNAMBLIST_MAXAMBLIST; i++)
                {
                    bytesarray[offsetarray + 16 * nb + i] = amb[i];
                }
            }

            public void from16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < CP_SCNAMBLIST_MAXAMBLIST; i++)
                {
                    amb[i] = bytesarray[offsetarray + 16 * nb + i];
                }
            }
        }

        /// <summary>
        /// 16-byte record: a mode (one of the constants below), two projection values, signed
        /// 2-byte references at 4 and 6, four detection bytes at 8 to 11, a 2-byte progtime at 12,
        /// sensitivity at 14 and a reserved byte.
        /// </summary>
        public class CPAMBCW
        {
            public const byte NORMAL_MODE = 0;
            public const byte ASV_PRLUXMODE = 1;
            public const byte ASV_PRCTMODE = 2;
            public const byte CNT_PRLUXMODE = 3;
            public const byte CNT_PRCTMODE = 4;
            public const byte ASVLUX_CNTCT_PRLUXMODE = 5;
            public const byte ASVLUX_CNTCT_PRCTMODE = 6;
            public const byte ASVCT_CNTLUX_PRLUXMODE = 7;
            public const byte ASVCT_CNTLUX_PRCTMODE = 8;

            public byte projnb;
            public byte mode;
            public byte[] projvalue = new byte[2];
            public short Luxref;					// Luxref /100 => empty as default
            public short CTref;					// ambcwCT/100 => 4000 as default
            public byte detect_Lux;				// Luxs detection as 1st LUT
            public byte detect_CT;					// Ct detection as 1st LUT
            public byte detect_Lux2;				// Luxs detection as 2nd LUT 0 =void
            public byte detect_CT2;				// CTs detection as 2nd LUT 0 = void
            public ushort progtime;
            public byte sensitivity;
            public byte reserved;

            public void to16bytesarray(byte[] bytesarray, int offsetarray)
            {
                bytesarray[offsetarray + 0] = projnb;
                bytesarray[offsetarray + 1] = mode;
                bytesarray[offsetarray + 2] = projvalue[0];
                bytesarray[offsetarray + 3] = projvalue[1];
                Buffer.BlockCopy(BitConverter.GetBytes(Luxref), 0, bytesarray, offsetarray + 4, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(CTref), 0, bytesarray, offsetarray + 6, 2);
                bytesarray[offsetarray + 8] = detect_Lux;
                bytesarray[offsetarray + 9] = detect_CT;
                bytesarray[offsetarray + 10] = detect_Lux2;
                bytesarray[offsetarray + 11] = detect_CT2;
                Buffer.BlockCopy(BitConverter.GetBytes(progtime), 0, bytesarray, offsetarray + 12, 2);
                bytesarray[offsetarray + 14] = sensitivity;
                bytesarray[offsetarray + 15] = reserved;	// not used yet
            }

            public void from16bytesarray(byte[] bytesarray, int offsetarray)
            {
                projnb = bytesarray[offsetarray + 0];
                mode = bytesarray[offsetarray + 1];
                projvalue[0] = bytesarray[offsetarray + 2];
                projvalue[1] = bytesarray[offsetarray + 3];
                Luxref = BitConverter.ToInt16(bytesarray, offsetarray + 4);
                CTref = BitConverter.ToInt16(bytesarray, offsetarray + 6);
                detect_Lux = bytesarray[offsetarray + 8];
                detect_CT = bytesarray[offsetarray + 9];
                detect_Lux2 = bytesarray[offsetarray + 10];
                detect_CT2 = bytesarray[offsetarray + 11];
                progtime = BitConverter.ToUInt16(bytesarray, offsetarray + 12);
                sensitivity = bytesarray[offsetarray + 14];
                reserved = bytesarray[offsetarray + 15];
            }

        }

        /// <summary>
        /// 128-byte scenario: 4 validity bytes, 60 two-byte commands at 4 to 123 (opcode in the top
        /// nibble, argument in the low 12 bits) and 4 reserved bytes at 124 to 127.
        /// </summary>
        public class CPSCNDYN
        {
            public byte[] projvalid = new byte[4];
            public ushort[] cmd = new ushort[CPSCNDYN_STEPNB];
            public byte[] reserved = new byte[4];


            public void to128bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + i] = projvalid[i];
                }
                for (i = 0; i < CPSCNDYN_STEPNB; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(cmd[i]), 0, bytesarray, offsetarray + 4 + 2 * i, 2);
                }
                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + 124 + i] = reserved[i];
                }
            }

            public void from128bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 4; i++)
                {
                    projvalid[i] = bytesarray[offsetarray + i];
                }
                for (i = 0; i < CPSCNDYN_STEPNB; i++)
                {
                    cmd[i] = BitConverter.ToUInt16(bytesarray, offsetarray + 4 + 2 * i);
                }
                for (i = 0; i < 4; i++)
                {
                    reserved[i] = bytesarray[offsetarray + 124 + i];
                }
            }
        }

        /// <summary>
        /// One 9-byte condition clause: two sensors, an operator (CPCOND_OP*), two set points, a
        /// run to start and two more bytes; run is stored nb first, then type.
        /// </summary>
        public class CPCONDBASE
        {
            public byte capt1;
            public byte capt2;
            public byte opnum;
            public byte consigne1;
            public byte consigne2;

            public ControllerConfig.CPRUN run;

            public byte modif;
            public byte tfiltrage;

        }

        /// <summary>
        /// 64-byte condition: six 9-byte clauses at 0 to 53, tforcage at 54, projvalid at 55 to 58
        /// and 5 reserved bytes.
        /// </summary>
        public class CPCOND
        {
            public ControllerConfig.CPCONDBASE[] cbase = new ControllerConfig.CPCONDBASE[CPCOND_BASENB];
            public byte tforcage;
            public byte[] projvalid = new byte[4];
            public byte[] reserved = new byte[5];

            public CPCOND()
            {
                int i;
                for (i = 0; i < CPCOND_BASENB; i++)
                {
                    cbase[i] = new CPCONDBASE();
                }
            }

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPCOND_BASENB; i++)
                {
                    // Clause i starts at 9 × i, so the fourth clause (i = 3) starts at byte 27.
                    bytesarray[offsetarray + 9 * i] = cbase[i].capt1;
                    bytesarray[offsetarray + 9 * i + 1] = cbase[i].capt2;
                    bytesarray[offsetarray + 9 * i + 2] = cbase[i].opnum;
                    bytesarray[offsetarray + 9 * i + 3] = cbase[i].consigne1;
                    bytesarray[offsetarray + 9 * i + 4] = cbase[i].consigne2;
                    bytesarray[offsetarray + 9 * i + 5] = cbase[i].run.nb;
                    bytesarray[offsetarray + 9 * i + 6] = cbase[i].run.type;
                    bytesarray[offsetarray + 9 * i + 7] = cbase[i].modif;
                    bytesarray[offsetarray + 9 * i + 8] = cbase[i].tfiltrage;
                }
                bytesarray[offsetarray + 54] = tforcage;
                for (i = 0; i < 4; i++)
                {
                    bytesarray[offsetarray + 55 + i] = projvalid[i];
                }
                for (i = 0; i < 5; i++)
                {
                    bytesarray[offsetarray + 59 + i] = reserved[i];
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < CPCOND_BASENB; i++)
                {
                    cbase[i].capt1 = bytesarray[offsetarray + 9 * i];
                    cbase[i].capt2 = bytesarray[offsetarray + 9 * i + 1];
                    cbase[i].opnum = bytesarray[offsetarray + 9 * i + 2];
                    cbase[i].consigne1 = bytesarray[offsetarray + 9 * i + 3];
                    cbase[i].consigne2 = bytesarray[offsetarray + 9 * i + 4];
                    // cbase[i] is a class instance and run one of its fields, so assigning run.nb
                    // updates the stored struct.
                    cbase[i].run.nb = bytesarray[offsetarray + 9 * i + 5];
                    cbase[i].run.type = bytesarray[offsetarray + 9 * i + 6];
                    cbase[i].modif = bytesarray[offsetarray + 9 * i + 7];
                    cbase[i].tfiltrage = bytesarray[offsetarray + 9 * i + 8];
                }
                tforcage = bytesarray[offsetarray + 54];
                for (i = 0; i < 4; i++)
                {
                    projvalid[i] = bytesarray[offsetarray + 55 + i];
                }
                for (i = 0; i < 5; i++)
                {
                    reserved[i] = bytesarray[offsetarray + 59 + i];
                }
            }

        }

        /// <summary>
        /// 16 condition numbers, one byte each, laid out like CPAMBLIST.
        /// </summary>
        public class CPCONDLIST
        {
            public byte[] cond = new byte[16];

            public void to16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < 16; i++)
                {
                    bytesarray[offsetarray + 16 * nb + i] = cond[i];
                }
            }

            public void from16bytesarray(byte[] bytesarray, int offsetarray, int nb)
            {
                int i;

                for (i = 0; i < 16; i++)
                {
                    cond[i] = bytesarray[offsetarray + 16 * nb + i];
                }
            }
        }

        /// <summary>
        /// One 64-byte screen line of 32 two-byte entries in machine byte order.
        /// </summary>
        public class CPSCREENLINE
        {
            public ushort[] data = new ushort[32];

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 32; i++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(data[i]), 0, bytesarray, offsetarray + 2 * i, 2);
                }
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;

                for (i = 0; i < 32; i++)
                {
                    data[i] = BitConverter.ToUInt16(bytesarray, offsetarray + 2 * i);
                }
            }
        }

        /// <summary>
        /// Latitude or longitude as a sign byte plus whole degrees and minutes.
        /// </summary>
        public struct CPASTROPOS
        {
            public byte sign;			// +(0) / -(1)
            public byte deg;
            public byte min;

            public string getstring()
            {
                if (sign == 0)
                {
                    // D3 pads to three digits: 45 degrees and 7 minutes give "+045:007".
                    return ("+" + deg.ToString("D3") + ":" + min.ToString("D3"));
                }
                else
                {
                    return ("-" + deg.ToString("D3") + ":" + min.ToString("D3"));
                }
            }

            /// <summary>
            /// Any first character other than '+' sets the sign to negative. On a parse failure
            /// sign, deg and min keep their earlier values.
            /// </summary>
            public void fromstring(string str)
            {
                string[] arr = new string[2];
                byte newsign, newdeg;
                // "-012:30" gives sign 1, deg 12 and min 30; a missing ':' or a value over 255
                // throws inside the try and changes nothing. The first character is read outside
                // the try, so str must not be empty.
                if (str.Substring(0, 1) == "+")
                {
                    newsign = 0;
                }
                else
                {
                    newsign = 1;
                }
                try
                {
                    arr = str.Substring(1).Split(':');
                    newdeg = byte.Parse(arr[0]);
                    min = byte.Parse(arr[1]);
                    deg = newdeg;
                    sign = newsign;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 8-byte location record (latitude, longitude, UTC offset sign and magnitude), stored in
        /// cpuce and in the EEPROM file.
        /// </summary>
        public struct CPASTROCOORD
        {
            public CPASTROPOS latitude, longitude;
            public byte UTCoffsetsign;	// east is negative, west is positive
            public byte UTCoffset;		// abs value up to 15: from +15 to -15

            public void from8bytesarray(byte[] bytesarray, int offsetarray)
            {
                latitude.sign = bytesarray[0 + offsetarray];
                latitude.deg = bytesarray[1 + offsetarray];
                latitude.min = bytesarray[2 + offsetarray];
                longitude.sign = bytesarray[3 + offsetarray];
                longitude.deg = bytesarray[4 + offsetarray];
                longitude.min = bytesarray[5 + offsetarray];
                UTCoffsetsign = bytesarray[6 + offsetarray];
                UTCoffset = bytesarray[7 + offsetarray];
            }

            public void to8bytesarray(byte[] bytesarray, int offsetarray)
            {
                bytesarray[offsetarray + 0] = latitude.sign;
                bytesarray[offsetarray + 1] = latitude.deg;
                bytesarray[offsetarray + 2] = latitude.min;
                bytesarray[offsetarray + 3] = longitude.sign;
                bytesarray[offsetarray + 4] = longitude.deg;
                bytesarray[offsetarray + 5] = longitude.min;
                bytesarray[offsetarray + 6] = UTCoffsetsign;
                bytesarray[offsetarray + 7] = UTCoffset;
            }

            public void UTC_inc()
            {
                // Treats (UTCoffsetsign, UTCoffset) as a signed hour count, sign 1 meaning
                // negative, and adds one: −2 becomes −1, −1 becomes −0 (sign 1, value 0), −0
                // becomes +1 and +3 becomes +4. Zero thus has two forms, and −0 steps straight to
                // +1.
                if (UTCoffsetsign == 1)
                {
                    if (UTCoffset == 0)
                    {
                        UTCoffsetsign = 0;
                        UTCoffset = 1;
                    }
                    else
                    {
                        UTCoffset--;
                    }
                }
                else
                {
                    UTCoffset++;
                }
            }

            public void UTC_dec()
            {
                // Subtracts one hour in the same form: +2 becomes +1, +1 becomes +0, +0 becomes −1
                // and −1 becomes −2.
                if (UTCoffsetsign != 1)
                {
                    if (UTCoffset == 0)
                    {
                        UTCoffsetsign = 1;
                        UTCoffset = 1;
                    }
                    else
                    {
                        UTCoffset--;
                    }
                }
                else
                {
                    UTCoffset++;
                }
            }
        }

        /// <summary>
        /// One day step: hour, minute and the run to start; serialized as h, min, run.nb, run.type.
        /// </summary>
        public struct TimeSlot
        {
            public byte h;
            public byte min;
            public ControllerConfig.CPRUN run;
        }

        /// <summary>
        /// A two-byte run reference. The byte order differs between records: nb before type in day
        /// steps and conditions, type before nb in the EEPROM file.
        /// </summary>
        public struct CPRUN
        {
            public byte nb;
            public byte type;
        }

        /// <summary>
        /// 60-step day schedule in 240 bytes, 4 per step.
        /// </summary>
        public class CPCALDAY_SE
        {
            public ControllerConfig.TimeSlot[] def = new ControllerConfig.TimeSlot[CPCAL_DAYSTEPNB];

            public CPCALDAY_SE()
            {
                int i;
                for (i = 0; i < CPCAL_DAYSTEPNB; i++)
                {
                    // def holds structs, so def[i].h assigns into the array element itself.
                    def[i].h = 0;
                    def[i].min = 0;
                    def[i].run.type = 0;
                    def[i].run.nb = 0;
                }
            }

            public void to240bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < CPCAL_DAYSTEPNB; i++)
                {
                    bytesarray[offsetarray + 4 * i] = def[i].h;
                    bytesarray[offsetarray + 4 * i + 1] = def[i].min;
                    bytesarray[offsetarray + 4 * i + 2] = def[i].run.nb;
                    bytesarray[offsetarray + 4 * i + 3] = def[i].run.type;
                }
            }

            public void from240bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < CPCAL_DAYSTEPNB; i++)
                {
                    def[i].h = bytesarray[offsetarray + 4 * i + 0];
                    def[i].min = bytesarray[offsetarray + 4 * i + 1];
                    def[i].run.nb = bytesarray[offsetarray + 4 * i + 2];
                    def[i].run.type = bytesarray[offsetarray + 4 * i + 3];
                }
            }

            /// <summary>
            /// Copies every step into dest's own array rather than sharing source's, so later edits
            /// to one leave the other unchanged.
            /// </summary>
            public static void copy(ref CPCALDAY_SE source, ref CPCALDAY_SE dest)
            {
                int i;
                for (i = 0; i < CPCAL_DAYSTEPNB; i++)
                {
                    dest.def[i].h = source.def[i].h;
                    dest.def[i].min = source.def[i].min;
                    dest.def[i].run.type = source.def[i].run.type;
                    dest.def[i].run.nb = source.def[i].run.nb;
                }
            }

        }

        /// <summary>
        /// 8-byte week: one byte per weekday and a reserved byte.
        /// </summary>
        public class CPCALWEEK_SE
        {
            public byte[] day = new byte[7];
            public byte reserved;

            public void to8bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 7; i++)
                {
                    bytesarray[offsetarray + i] = day[i];
                }
                bytesarray[offsetarray + 7] = reserved;
            }

            public void from8bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 7; i++)
                {
                    day[i] = bytesarray[offsetarray + i];
                }
                reserved = bytesarray[offsetarray + 7];
            }
        }

        /// <summary>
        /// 28-byte month record of one byte per entry.
        /// </summary>
        public class CPCALMONTH_SE
        {
            public byte[] dayinmonth = new byte[28];

            public void to28bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 28; i++)
                {
                    bytesarray[offsetarray + i] = dayinmonth[i];
                }
            }

            public void from28bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < 28; i++)
                {
                    dayinmonth[i] = bytesarray[offsetarray + i];
                }
            }
        }

        /// <summary>
        /// 384-byte year of 12 rows of 32 bytes, row-major: month j entry i is byte 32j + i, so
        /// month 2 entry 5 is byte 69.
        /// </summary>
        public class CPCALYEAR_SE
        {
            public byte[,] monthday = new byte[12, 32];

            public void to384bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i, j;
                for (j = 0; j < 12; j++)
                {
                    for (i = 0; i < 32; i++)
                    {
                        bytesarray[offsetarray + 32 * j + i] = monthday[j, i];
                    }
                }
            }

            public void from384bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i, j;
                for (j = 0; j < 12; j++)
                {
                    for (i = 0; i < 32; i++)
                    {
                        monthday[j, i] = bytesarray[offsetarray + 32 * j + i];
                    }
                }
            }
        }

        /// <summary>
        /// 438-byte record: seven 2-row tables of 65, 17, 33, 33, 17, 33 and 17 bytes per row (2 ×
        /// 215 = 430 bytes) and four 2-byte arrays (8 bytes).
        /// </summary>
        public class CPUSERRUN_SE
        {
            public byte[,] valamb = new byte[2, 65];
            public byte[,] valamblist = new byte[2, 17];
            public byte[,] valscndyn = new byte[2, 33];
            public byte[,] valcond = new byte[2, 33];
            public byte[,] valcondlist = new byte[2, 17];
            public byte[,] valambcw = new byte[2, 33];
            public byte[,] valbplist = new byte[2, 17];
            public byte[] valcalday = new byte[2];
            public byte[] valcalweek = new byte[2];
            public byte[] valcalmonth = new byte[2];
            public byte[] valcalyear = new byte[2];

            public void from438bytesarray(byte[] bytesarray, int offsetarray)
            {
                int j, i;
                int ptrsrc = 0;
                // Bytes are taken in declaration order, each table row 0 then row 1, so valamb
                // alone uses bytes 0 to 129.
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 65; i++)
                    {
                        valamb[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        valamblist[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        valscndyn[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        valcond[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        valcondlist[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        valambcw[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        valbplist[j, i] = bytesarray[offsetarray + ptrsrc];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    valcalday[j] = bytesarray[offsetarray + ptrsrc];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    valcalweek[j] = bytesarray[offsetarray + ptrsrc];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    valcalmonth[j] = bytesarray[offsetarray + ptrsrc];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    valcalyear[j] = bytesarray[offsetarray + ptrsrc];
                    ptrsrc++;
                }
            }

            /// <summary>
            /// Mirror of from438bytesarray in the same order, so a write followed by a read
            /// restores every value.
            /// </summary>
            public void to438bytesarray(byte[] bytesarray, int offsetarray)
            {
                int j, i;
                int ptrsrc = 0;
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 65; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valamb[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valamblist[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valscndyn[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valcond[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valcondlist[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 33; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valambcw[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    for (i = 0; i < 17; i++)
                    {
                        bytesarray[offsetarray + ptrsrc] = valbplist[j, i];
                        ptrsrc++;
                    }
                }
                for (j = 0; j < 2; j++)
                {
                    bytesarray[offsetarray + ptrsrc] = valcalday[j];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    bytesarray[offsetarray + ptrsrc] = valcalweek[j];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    bytesarray[offsetarray + ptrsrc] = valcalmonth[j];
                    ptrsrc++;
                }
                for (j = 0; j < 2; j++)
                {
                    bytesarray[offsetarray + ptrsrc] = valcalyear[j];
                    ptrsrc++;
                }
            }

        }

        /// <summary>
        /// 5-byte plan entry: projection number, then two 2-byte coordinates at 1 and 3.
        /// </summary>
        public class CPPLANPROJ_SE
        {
            public byte projnb;			// Doit etre mis a 0 si on est apres la derniere ecriture
            public ushort top;			// 0-1160
            public ushort left;			// 0-1160


            public void to5bytesarray(byte[] bytesarray, int offsetarray)
            {
                bytesarray[offsetarray] = projnb;
                Buffer.BlockCopy(BitConverter.GetBytes(top), 0, bytesarray, offsetarray + 1, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(left), 0, bytesarray, offsetarray + 3, 2);
            }

            public void from5bytesarray(byte[] bytesarray, int offsetarray)
            {
                projnb = bytesarray[offsetarray];
                top = BitConverter.ToUInt16(bytesarray, offsetarray + 1);
                left = BitConverter.ToUInt16(bytesarray, offsetarray + 3);
            }
        }

        /// <summary>
        /// 64 raw bytes copied as a block both ways.
        /// </summary>
        public class CPDALISCENE_SE
        {
            public byte[] value = new byte[64];

            public void to64bytesarray(byte[] bytesarray, int offsetarray)
            {
                Buffer.BlockCopy(value, 0, bytesarray, offsetarray, 64);		// saving value + descriptif
            }

            public void from64bytesarray(byte[] bytesarray, int offsetarray)
            {
                Buffer.BlockCopy(bytesarray, offsetarray, value, 0, 64);
            }
        }

        /// <summary>
        /// 512-byte table of 64 entries (16 scenes × 4), 8 bytes each: posx at 0, posy at 2 and a
        /// 4-byte color at 4; entry 5 starts at byte 40.
        /// </summary>
        public class CPDALISCENEPOS_SE
        {
            public ushort[] posx = new ushort[CPDALISCENE_NB * 4];
            public ushort[] posy = new ushort[CPDALISCENE_NB * 4];
            public uint[] color = new uint[CPDALISCENE_NB * 4];


            public void to512bytesarray(byte[] bytesarray, int offsetarray)
            {
                int j;

                for (j = 0; j < CPDALISCENE_NB * 4; j++)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(posx[j]), 0, bytesarray, offsetarray + 0 + 8 * j, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(posy[j]), 0, bytesarray, offsetarray + 2 + 8 * j, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(color[j]), 0, bytesarray, offsetarray + 4 + 8 * j, 4);
                }
            }

            public void from512bytesarray(byte[] bytesarray, int offsetarray)
            {
                int j;
                for (j = 0; j < CPDALISCENE_NB * 4; j++)
                {
                    posx[j] = BitConverter.ToUInt16(bytesarray, offsetarray + 8 * j + 0);
                    posy[j] = BitConverter.ToUInt16(bytesarray, offsetarray + 8 * j + 2);
                    color[j] = BitConverter.ToUInt32(bytesarray, offsetarray + 8 * j + 4);
                }
            }
        }

        /// <summary>
        /// 8-byte clock-change record: month, day, hour and minute of the change to summer time,
        /// then the same for winter time, compared field by field against the system date.
        /// </summary>
        public struct CPCHGTHIVETEDATE
        {
            public byte toetemonth;
            public byte toeteday;
            public byte toetehour;
            public byte toetemin;
            public byte tohivermonth;
            public byte tohiverday;
            public byte tohiverhour;
            public byte tohivermin;

            /// <summary>
            /// Builds a record from 8 bytes at offsetarray; used to fill the built-in default
            /// table.
            /// </summary>
            public CPCHGTHIVETEDATE(byte[] bytesarray, int offsetarray)
            {
                toetemonth = bytesarray[0 + offsetarray];
                toeteday = bytesarray[1 + offsetarray];
                toetehour = bytesarray[2 + offsetarray];
                toetemin = bytesarray[3 + offsetarray];
                tohivermonth = bytesarray[4 + offsetarray];
                tohiverday = bytesarray[5 + offsetarray];
                tohiverhour = bytesarray[6 + offsetarray];
                tohivermin = bytesarray[7 + offsetarray];
            }

            public void from8bytesarray(byte[] bytesarray, int offsetarray)
            {
                toetemonth = bytesarray[0 + offsetarray];
                toeteday = bytesarray[1 + offsetarray];
                toetehour = bytesarray[2 + offsetarray];
                toetemin = bytesarray[3 + offsetarray];
                tohivermonth = bytesarray[4 + offsetarray];
                tohiverday = bytesarray[5 + offsetarray];
                tohiverhour = bytesarray[6 + offsetarray];
                tohivermin = bytesarray[7 + offsetarray];
            }

            public void to8bytesarray(byte[] bytesarray, int offsetarray)
            {
                bytesarray[offsetarray + 0] = toetemonth;
                bytesarray[offsetarray + 1] = toeteday;
                bytesarray[offsetarray + 2] = toetehour;
                bytesarray[offsetarray + 3] = toetemin;
                bytesarray[offsetarray + 4] = tohivermonth;
                bytesarray[offsetarray + 5] = tohiverday;
                bytesarray[offsetarray + 6] = tohiverhour;
                bytesarray[offsetarray + 7] = tohivermin;
            }
        }

        /// <summary>
        /// 28 yearly clock-change records (224 bytes), indexed by the same year slot as hivete.
        /// </summary>
        public class CPCHGTHIVETE_SE
        {
            public ControllerConfig.CPCHGTHIVETEDATE[] date = new ControllerConfig.CPCHGTHIVETEDATE[ControllerConfig.CP_CHGTHIVETE_NB];

            public CPCHGTHIVETE_SE()
            {
                int i;
                for (i = 0; i < ControllerConfig.CP_CHGTHIVETE_NB; i++)
                {
                    date[i] = new ControllerConfig.CPCHGTHIVETEDATE();
                }
            }

            public void from224bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < ControllerConfig.CP_CHGTHIVETE_NB; i++)
                {
                    // date[i] is an array element, so from8bytesarray updates the stored struct
                    // rather than a copy.
                    date[i].from8bytesarray(bytesarray, offsetarray + 8 * i);
                }
            }

            public void to224bytesarray(byte[] bytesarray, int offsetarray)
            {
                int i;
                for (i = 0; i < ControllerConfig.CP_CHGTHIVETE_NB; i++)
                {
                    date[i].to8bytesarray(bytesarray, offsetarray + 8 * i);
                }
            }
        }

        /// <summary>
        /// A 32-byte comment slot, copied whole to and from cpse.
        /// </summary>
        public class CPCOMMENT
        {
            public byte[] comment = new byte[CPCOMMENT_SIZE];
        }

        /// <summary>
        /// An 11-byte name; in cpse each name occupies 16 bytes, and reserved matches the extra 5,
        /// which the converters here never touch.
        /// </summary>
        public class CPNAME
        {
            public byte[] name = new byte[CPNAME_SIZE];
            public byte[] reserved = new byte[CPNAME_OCCUPANCY - CPNAME_SIZE];

            public bool isvalidname()
            {
                // A name is valid when its first byte is nonzero and some byte before the first 0
                // is neither '.' nor ' ': ". ." is not valid, ". A" is.
                if (0 == name[0])
                {
                    return (false);
                }
                for (int i = 0; (i < CPNAME_SIZE) && (name[i] != 0); i++)
                {
                    if ((name[i] != (byte)'.') && (name[i] != (byte)' '))
                    {
                        return (true);
                    }
                }
                return (false);
            }

            public string getNamestr()
            {
                int i;
                // Decodes the bytes before the first 0 as UTF-8; an empty name returns "??--??",
                // and a full 11-byte name without a 0 is decoded whole.
                string str = "??--??";

                for (i = 0; i < name.Length; i++)
                {
                    if (0 == name[i])
                    {
                        break;
                    }
                }

                if (i != 0)
                {
                    try
                    {
                        str = System.Text.Encoding.UTF8.GetString(name, 0, i);
                    }
                    catch
                    {
                        str = "??---??";
                    }
                }
                return (str);
            }

            public void getNameFromstr(string str)
            {
                int i;
                // Copies the UTF-8 bytes of str, cut at 11, and zero-fills the rest: "Hall" leaves
                // bytes 4 to 10 at 0. The cut counts bytes, so a multi-byte character at the limit
                // can be split.
                byte[] tmparr = System.Text.Encoding.UTF8.GetBytes(str);
                for (i = 0; (i < tmparr.Length) && (i < name.Length); i++)
                {
                    name[i] = tmparr[i];
                }
                for (; i < name.Length; i++)
                {
                    name[i] = 0;
                }
            }
        }

    }
}
