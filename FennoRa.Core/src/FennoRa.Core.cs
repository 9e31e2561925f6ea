/*
 * Holds the settings model for AI photo styles, the built-in catalogue that seeds and upgrades
 * those settings, clamp ranges for the motion options, the state of one guest session, and tap
 * targets for the screen. AiCatalog.All builds fresh AiStyle objects from the Items table, and
 * Merge folds those defaults into a list loaded from settings without undoing the customer's
 * choices. AiStyle.FullPrompt turns a style's flags and its Prompt fragment into the full
 * instruction for the image model. Session collects one session's photos, print status and motion
 * output, and ShareFile picks which of those files gets shared. NRect and ScreenButton pair a
 * normalised rectangle with the action run when it is tapped.
 */
namespace FennoRa;

/// A style offered by "Edit with AI".
public class AiStyle
{
    public const int MaxReferences = 4;

    /// <summary>
    /// AiCatalog.Merge matches styles on Name without regard to case, so renaming a built-in style
    /// means the next Merge adds the catalogue version back as a separate entry.
    /// </summary>
    public string Name { get; set; } = "New style";
    /// <summary>
    /// When this is blank, AiCatalog.Merge fills it from the catalogue entry with the same name;
    /// the catalogue also uses it as the first half of the tile file name.
    /// </summary>
    public string Category { get; set; } = "";
    public string Tile { get; set; } = "";        // sample image path (optional)
    public bool On { get; set; } = true;           // show this style in the picker
    public bool Styled { get; set; }               // repaint into an illustrated style
                                                   // (false = just edit, e.g. costumes or headshots)
    public string Prompt { get; set; } = "";       // the style to apply
    public bool KeepPose { get; set; } = true;     // keep everyone's pose, gestures and framing

    /// Aspect of the generated image.
    public string AspectRatio { get; set; } = "3:2";

    /// Extra reference images (logos, props, character sheets) provided to the model.
    public List<string> References { get; set; } = new();

    /// PNG drawn over the finished image.
    public string Overlay { get; set; } = "";

    /// Put the guests' faces into a reference scene instead of editing their photo.
    public bool FaceSwap { get; set; }
    /// <summary>
    /// Builds the model instruction from the flags plus the trimmed Prompt. FaceSwap returns its
    /// own fixed text straight away. Otherwise it chooses the transform or edit wording from
    /// Styled, always adds one of two pose sentences, and adds a reference sentence when References
    /// is not empty.
    /// </summary>
    public string FullPrompt()
    {
        // Whitespace is trimmed first so that TrimEnd can reach the full stops, and TrimEnd strips
        // every trailing dot. For example "sepia tones. " becomes "sepia tones", which the
        // templates below end with a single full stop.
        string style = Prompt.Trim().TrimEnd('.');
        // In the face-swap branch Styled, KeepPose and References have no effect, and an empty
        // Prompt adds nothing after the fixed text.
        if (FaceSwap) {
            return "Face swap. The first image is the guests' photo; the second image is the scene. "
                 + "Recreate the second image exactly (its people's bodies, clothes, poses, background, "
                 + "lighting, colours and style) but give its people the faces of the people in the first "
                 + "photo, one face each, left to right. Match each face to the scene's head angle, "
                 + "lighting and art style, keeping the guests' face shape, skin tone, hair and "
                 + "expression so they are clearly recognisable. If the photo has more people than "
                 + "the scene, leave the extra people out."
                 + (style != "" ? " Also: " + style + "." : "");
        }
        // Styled chooses the wording: true asks the model to repaint the photo, and false asks it
        // to edit the photo while keeping it photorealistic. Both versions insist the people stay
        // recognisable.
        string edit = Styled
            ? $"Transform this photo: {style}. Keep every person recognisable: the same face shape, hair, skin tone and expression."
            : $"Edit this photo: {style}. Keep every person's face, identity, skin tone and expression exactly as in the photo so they are clearly recognisable. Photorealistic, natural lighting, high detail.";
        // Exactly one pose sentence is always added, so the instruction is explicit about the pose
        // whichever way KeepPose is set.
        edit += KeepPose
            ? " Keep everyone's pose and the framing of the photo."
            : " Their poses may change to suit the scene.";
        // This sentence depends only on the number of references, not on their content. The
        // reference images themselves are not part of this string.
        if (References.Count > 0) {
            edit += " Use the extra images as references for the look, outfit, logo or scene.";
        }
        return edit;
    }

    /// <summary>
    /// Each call returns a new list of new objects, so a caller can edit the result without
    /// changing the catalogue.
    /// </summary>
    public static List<AiStyle> Defaults() => AiCatalog.All();
}

/// Limits the admin's motion sliders are clamped to.  Kept here so the Admin panel and
/// Settings stay in agreement, and so a corrupted settings.json cannot ask for a
/// five-hour video.
public static class MotionLimits
{
    /// <summary>
    /// Every range is inclusive at both ends and has Min no greater than Max. Math.Clamp needs that
    /// order and throws otherwise.
    /// </summary>
    public static readonly (int Min, int Max) GifFrames = (2, 10);

    /// One GIF frame.
    public static readonly (int Min, int Max) GifIntervalMs = (200, 5000);

    public static readonly (int Min, int Max) GifPlayMs = (50, 3000);

    public static readonly (int Min, int Max) BoomerangFrames = (4, 40);
    public static readonly (int Min, int Max) BoomerangIntervalMs = (30, 500);
    public static readonly (int Min, int Max) BoomerangPlayMs = (20, 500);
    /// <summary>
    /// The lowest allowed value is 1, so a clamped loop count is never zero.
    /// </summary>
    public static readonly (int Min, int Max) VideoLoops = (1, 10);

    /// <summary>
    /// Pulls a value into the inclusive range. For example, Clamp(0, GifFrames) gives 2, Clamp(25,
    /// GifFrames) gives 10, and Clamp(6, GifFrames) stays 6.
    /// </summary>
    public static int Clamp(int v, (int Min, int Max) r) => Math.Clamp(v, r.Min, r.Max);
}

/// The catalogue of "Edit with AI" styles.  Prompt is the text sent to the image
/// model, and Tile is the sample image shown in the picker.
public static class AiCatalog
{
    /// The styles switched on by default.  Everything else starts switched off.
    static readonly HashSet<string> StarterSet = new()
        { "Watercolor", "Pop Art", "Superhero Comic", "3D Chibi", "70s Disco",
          "Roaring Twenties", "Superhero (Classic)", "Pirate", "Doll in a Box" };

    /// Where the style picker tiles live, under CommonApplicationData.
    public static readonly string TileDir = System.IO.Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "FennoRa", "Imports", "AI Tiles");

    /// <summary>
    /// Joins category and name into one file name under TileDir. For example, ("Art Styles",
    /// "Watercolor") gives "Art Styles - Watercolor.jpg" in that folder.
    /// </summary>
    public static string TilePath(string category, string name) =>
        System.IO.Path.Combine(TileDir, $"{category} - {name}.jpg");

    /// <summary>
    /// Builds one AiStyle for each Items entry, in table order. On is set by an exact,
    /// case-sensitive lookup in StarterSet, and every name beginning "9 Pose" gets a square 1:1
    /// aspect while the rest get 3:2. FaceSwap, References and Overlay keep their defaults.
    /// </summary>
    public static List<AiStyle> All() => Items.Select(i => new AiStyle {
        Category = i.Cat, Name = i.Name, Styled = i.Styled, KeepPose = i.Pose, Prompt = i.Prompt,
                      Tile = TilePath(i.Cat, i.Name), On = StarterSet.Contains(i.Name),
                      AspectRatio = i.Name.StartsWith("9 Pose") ? "1:1" : "3:2",
    }).ToList();

    /// Earlier prompts, kept so that upgrading the catalogue replaces a style the
    /// customer never touched instead of leaving them stuck on the old text.
    static readonly Dictionary<string, string> RetiredPrompts =
        new(StringComparer.OrdinalIgnoreCase) {
            ["Doll in a Box"] = "make everyone a fashion doll with a glossy plastic finish, " +
                "wearing a glamorous pink gown, standing inside a pink collector's toy box with a clear window",
        };

    /// Fills in anything missing from an older settings.json without overwriting
    /// what a customer has changed themselves.
    public static void Merge(List<AiStyle> styles)
    {
        // Loops over a fresh catalogue and changes the list passed in, so the caller's list must
        // not be null. Catalogue styles missing from it are added at the end in catalogue order.
        // Existing entries keep their On, Styled, KeepPose, Name and other fields.
        foreach (var c in All()) {
            // Matches the first style whose name equals the catalogue name without regard to case.
            // If the list holds two entries with that name, only the first one is updated.
            var have = styles.FirstOrDefault(s => s.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
            // When no entry matches, the whole default is added, including its starter-set On
            // flag.
            if (have == null) {
                styles.Add(c);
                continue;
            }
            // Only blank fields are filled in; a tile path or category the customer set is left
            // alone.
            if (have.Tile == "") have.Tile = c.Tile;
            if (have.Category == "") have.Category = c.Category;
            // Only replace the prompt if the customer has not edited it themselves.
            if (RetiredPrompts.TryGetValue(c.Name, out var old) && have.Prompt == old)
                have.Prompt = c.Prompt;
        }
    }

    /// <summary>
    /// Each entry lists category, name, the Styled flag, the KeepPose flag and the prompt fragment.
    /// Names should be unique ignoring case, because Merge matches on them. Each prompt is a
    /// lowercase phrase with no closing full stop, because FullPrompt inserts it after "Transform
    /// this photo:" or "Edit this photo:" and then adds the stop itself.
    /// </summary>
    static readonly (string Cat, string Name, bool Styled, bool Pose, string Prompt)[] Items = {
// ---- Art Styles ----
("Art Styles", "Watercolor", true, true, "turn it into a delicate watercolour painting with soft washes of colour, loose brushwork and pastel flowers on white paper"),
("Art Styles", "Caricature", true, true, "turn everyone into a fun hand-drawn caricature with a slightly bigger head, a big smile, clean ink lines and soft colour, on a plain white background"),
("Art Styles", "Pop Art", true, true, "turn it into bold 1960s pop art with thick black outlines, halftone dots, bright primary colours and a comic starburst background"),
("Art Styles", "Soft Painting", true, true, "turn it into a soft, dreamy oil painting with gentle brush strokes, warm muted tones and a plain textured canvas background"),
("Art Styles", "Pencil Sketch", true, true, "turn it into a detailed graphite pencil sketch with fine shading and cross-hatching on white paper"),
("Art Styles", "Renaissance Portrait", true, true, "turn it into a classical Renaissance oil portrait with rich velvet period clothing, a dark background, soft window light and fine craquelure"),
("Art Styles", "3D Chibi", true, true, "turn everyone into cute 3D chibi characters with big heads, big sparkling eyes and small bodies, in a bright toy-like garden"),
("Art Styles", "3D Adventurer", true, false, "turn everyone into 3D animated film adventurers in explorer outfits, in a magical glowing forest with friendly woodland creatures"),
("Art Styles", "3D Royal", true, true, "turn everyone into 3D animated film royalty in elegant gowns or princely outfits in front of a fairy-tale castle at sunset"),
("Art Styles", "3D Avatar", true, true, "turn everyone into a smooth 3D avatar figure with soft clay-like shading, chest up, on a plain beige circular background"),
("Art Styles", "Superhero Comic", true, false, "turn everyone into comic-book superheroes in sleek costumes leaping into action over a city at night, in a dynamic comic illustration style"),
("Art Styles", "Comic", true, true, "turn it into a vivid comic-book panel with bold ink lines, halftone shading, speed lines and a \"WOW!\" sound-effect bubble"),
("Art Styles", "Cinematic Anime", true, true, "turn it into a cinematic anime film still with painterly skies, golden-hour light and a detailed city in the background"),
("Art Styles", "Action Anime", true, false, "turn everyone into action anime heroes with glowing energy swirling around them, dramatic wind and storm clouds"),
("Art Styles", "School Anime", true, true, "turn everyone into anime students in school uniforms walking along a cherry-blossom street"),
("Art Styles", "Neon Anime", true, true, "turn everyone into anime characters in stylish streetwear on a rainy neon-lit Tokyo street at night"),
("Art Styles", "Fantasy Anime", true, true, "turn everyone into fantasy anime heroes in flowing robes in a lush magical landscape with floating islands and waterfalls"),
("Art Styles", "Chibi Anime", true, false, "turn everyone into cheerful chibi anime characters with big eyes, winking and waving, on a pastel background with hearts and music notes"),

// ---- Eras ----
("Eras", "70s Disco", false, false, "dress everyone in 1970s disco outfits with sequins, flares and big hair, dancing on a light-up disco floor under a mirror ball"),
("Eras", "90s", false, true, "dress everyone in bright 1990s fashion with baggy jeans, colour-block tops and bucket hats, against a bold Memphis-pattern backdrop"),
("Eras", "80s Aerobics", false, false, "dress everyone in 1980s aerobics outfits with neon leotards, leg warmers and sweatbands, striking a workout pose on a bright geometric backdrop"),
("Eras", "Roaring Twenties", false, true, "dress everyone in 1920s glamour, tuxedos and beaded flapper dresses, in an art deco ballroom with gold details"),
("Eras", "Peace & Love", false, true, "dress everyone in 1960s hippie fashion with fringe, flowers and round sunglasses, beside a painted camper van with psychedelic patterns"),
("Eras", "80s", false, true, "dress everyone in 1980s fashion with patterned jumpers, denim and big hair, on a neon pastel backdrop with geometric shapes"),
("Eras", "90s Class Photo", false, true, "make it a 1990s school yearbook portrait with school uniform, a mottled blue studio backdrop, soft flash and slightly grainy film"),
("Eras", "Victorian", false, true, "dress everyone in Victorian clothing, frock coats and corseted gowns, on a gaslit cobbled London street at dusk"),
("Eras", "Western", false, true, "dress everyone in 1880s Wild West clothing with dusters and cowboy hats, in a dusty frontier town at golden hour"),

// ---- Fantasy ----
("Fantasy", "Superhero (Classic)", false, false, "make everyone classic caped superheroes in bold primary-coloured costumes, flying above a city skyline at sunrise"),
("Fantasy", "Pirate", false, true, "dress everyone as weathered pirates in tricorn hats and leather coats aboard a pirate ship at dusk, holding a treasure map"),
("Fantasy", "Superhero (Modern)", false, false, "make everyone modern movie superheroes in high-tech armoured suits flying over a city under dramatic clouds"),
("Fantasy", "Sorcerers", false, true, "make everyone powerful sorcerers in dark hooded robes casting glowing purple and blue magic in an enchanted forest"),
("Fantasy", "Steampunk", false, true, "dress everyone in steampunk outfits with goggles, leather and brass, inside a workshop full of gears and steam"),
("Fantasy", "RPG", false, true, "make everyone fantasy role-playing game heroes, such as an elven archer and a bard, in a glowing enchanted forest"),
("Fantasy", "Prince & Princess", false, true, "dress everyone as a fairy-tale prince or princess on a palace balcony overlooking a kingdom at sunset"),
("Fantasy", "Cyberpunk", false, true, "dress everyone in cyberpunk techwear with neon accents on a rainy futuristic city street at night"),
("Fantasy", "Viking", false, true, "dress everyone as Vikings in furs and leather with round shields, on a rocky shore beside a longship under stormy skies"),

// ---- Fun ----
("Fun", "Doll in a Box", false, false, "make everyone a poseable collector's doll with a satin vinyl finish and neatly painted " +
    "features, wearing a miniature version of their own outfit, standing inside a bright " +
    "teal, yellow and coral collector's box with a clear plastic window and simple " +
    "star-and-confetti artwork"),
("Fun", "Doll", false, true, "make everyone a fashion doll with smooth plastic skin and doll-like features, in a pastel toy-shop display"),
("Fun", "Age Increase", false, true, "age everyone by about 40 years with natural grey hair and wrinkles, wearing cosy knitwear, against a plain light-blue studio backdrop"),
("Fun", "Arcade Fighter", true, false, "turn everyone into a retro 16-bit arcade fighting game character in pixel art, in a fighting stance in a dojo"),
("Fun", "Candyland", false, true, "dress everyone in sweet candy-themed outfits in a pink candyland of lollipops, candy canes and candyfloss clouds"),
("Fun", "Floral", false, true, "dress everyone in outfits made of living flowers and leaves, in a wisteria garden at sunset with fairy lights"),
("Fun", "Aura", false, true, "keep the photo as it is and add a soft, glowing, colourful aura of blended light around everyone against a dark background"),
("Fun", "Wild West", false, true, "dress everyone as Wild West outlaws outside a frontier saloon in a dusty western town"),
("Fun", "Wanted Poster", true, true, "turn it into an old Wild West WANTED poster on aged paper with an ink-sketched portrait of everyone and a $10,000 reward"),

// ---- Headshots ----
("Headshots", "Classic Headshot", false, true, "make it a professional corporate headshot, chest up, in a smart dark blazer with soft studio lighting on a plain light-grey background"),
("Headshots", "9 Pose Headshot (Original Outfits)", false, false, "make a 3x3 grid of black-and-white studio portraits of the same person with nine different expressions and poses, keeping their own clothes"),
("Headshots", "Seated Headshot", false, true, "make it a professional seated portrait in smart business clothes on a minimalist modern chair, in soft natural studio light"),
("Headshots", "9 Pose Headshot", false, false, "make a 3x3 grid of black-and-white studio portraits of the same person in a black top, with nine different expressions and poses"),

// ---- Occasions ----
("Occasions", "Mr & Mrs Claus", false, true, "dress everyone as Father Christmas or Mrs Claus in a cosy festive room with a decorated tree and presents"),
("Occasions", "Christmas Wonderland", false, true, "dress everyone in festive knitwear in a snowy Christmas village with twinkling lights and a giant decorated tree"),
("Occasions", "Christmas Elves", false, true, "dress everyone as Christmas elves in Santa's workshop surrounded by toys and wrapped presents"),
("Occasions", "Vampires", false, true, "make everyone elegant gothic vampires with pale skin and dark velvet clothing in front of a castle under a blood-red moon"),
("Occasions", "Creepy Clown", false, true, "make everyone spooky horror clowns with cracked face paint and tattered costumes on a foggy, dark street"),
("Occasions", "Halloween Monsters", false, true, "dress everyone as classic Halloween monsters, such as a vampire or a witch, in a spooky village with jack-o'-lanterns and fog"),
("Occasions", "3D Halloween", true, true, "turn everyone into cute 3D animated Halloween characters, such as a wizard or a pumpkin, in a glowing Halloween town"),
("Occasions", "Cheesy Valentine", false, true, "make it a cheesy Valentine's photo with red roses, heart-shaped chocolates and red and pink outfits against a pink backdrop with a heart balloon"),
("Occasions", "Valentine (Illustrated)", true, true, "turn it into a romantic illustration in soft pinks and reds surrounded by roses and hearts"),
("Occasions", "Valentine (Heart Stage)", false, true, "dress everyone in red evening wear, standing in a giant heart-shaped opening framed by red velvet curtains"),
("Occasions", "Valentine (Cupid)", true, true, "turn everyone into illustrated cupids with feathered wings and white robes on a soft pastel background of hearts"),
("Occasions", "Wedding (Magazine)", false, true, "make it a luxury bridal magazine cover with an ivory suit or lace wedding gown, soft daylight and the title \"FOREVER\" across the top"),
("Occasions", "Wedding (Floral Arch)", false, true, "dress everyone in elegant wedding attire under a romantic floral arch of white and blush roses with falling petals"),

// ---- Professions ----
("Professions", "Firefighter", false, true, "dress everyone as firefighters in full turnout gear in front of a dramatic fire scene"),
("Professions", "Police", false, true, "dress everyone as police officers at night beside patrol cars with flashing lights"),
("Professions", "Astronaut", false, true, "dress everyone as astronauts in white spacesuits on the surface of the moon with the Earth in the sky"),
("Professions", "Business Exec", false, true, "dress everyone as business executives in tailored suits in a glass office overlooking a city skyline"),
("Professions", "Pilot", false, true, "dress everyone as fighter pilots in flight suits walking across an airfield with jets behind them at sunset"),
("Professions", "Chef", false, true, "dress everyone as chefs in whites, plating food in a busy professional kitchen"),
("Professions", "Race Car Driver", false, true, "dress everyone as racing drivers in race suits holding helmets beside a single-seater race car in the pit lane"),

// ---- Sports ----
("Sports", "Soccer Player", false, true, "dress everyone as footballers in team kit with a ball, on the pitch of a floodlit stadium"),
("Sports", "Tennis Player", false, false, "dress everyone as tennis players in white sportswear mid-swing on a stadium court"),
("Sports", "Baseball Player", false, true, "dress everyone as baseball players in pinstripe uniforms with a bat and glove in a floodlit ballpark"),
("Sports", "Pro Golfer", false, true, "dress everyone as professional golfers on a sunny championship golf course"),
("Sports", "Field Sprinter", false, false, "dress everyone as sprinters in athletics kit racing down a stadium running track"),
("Sports", "Boxing Champion", false, false, "dress everyone as boxers with gloves raised in a boxing ring under bright arena lights"),
("Sports", "Ballet Dancer", false, false, "dress everyone as ballet dancers performing on a theatre stage under a spotlight"),
("Sports", "Basketball Player", false, false, "dress everyone as basketball players in team kit on an indoor court under arena lights"),
("Sports", "Surfer", false, true, "dress everyone as surfers in wetsuits holding surfboards on a beach at sunset"),
("Sports", "Skateboarder", false, false, "dress everyone as skateboarders in streetwear doing a trick at an urban skate spot"),
("Sports", "Martial Arts Master", false, false, "dress everyone as martial artists in white uniforms with black belts, mid-kick in a traditional dojo"),
    };
}

/// Per-session state.
public sealed class Session
{
    /// <summary>
    /// Id and Dir start empty, so code that reads them must handle a session that has not yet been
    /// given either one.
    /// </summary>
    public string Id = "";
    public string Dir = "";           // per-session folder
    public bool Paid;
    public bool Consented;

    public string FinalImage = "";
    public string ShareUrl = "";
    public string QrImage = "";

    /// <summary>
    /// These print fields are volatile, so each read sees the latest write from another thread
    /// without a lock. Volatile does not make a read-modify-write such as PrintCount++ atomic, and
    /// the fields are not updated together as a group.
    /// </summary>
    public volatile bool Printing;
    public volatile bool Printed;
    public volatile int PrintCount;
    public volatile bool PrintRetry;
    public volatile int PrintFailures;
    public volatile string PrintError = "";
    public string CustomerEmail = "";
    public string Background = "";
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated before any form has been
    /// filled in.
    /// </summary>
    public string[] FormAnswers = Array.Empty<string>();
    public List<Mark> FinalMarks = new();

    // Optional info used to pre-fill the on-screen form.
    public string FormEmail = "";
    public string FormPhone = "";
    /// <summary>
    /// ShareFile falls back to the last entry here when there is no finished image.
    /// </summary>
    public List<string> RawPhotos = new();   // every photo captured
    public List<(string Channel, string To)> Sent = new();   // what this session actually sent, and to whom

    public string Filter = "Colour";
    public bool Boomerang;             // GIFs play forwards then backwards, as an Instagram boomerang does

    public List<string> MotionFrames = new();
    public string MotionGif = "";
    public string MotionVideo = "";
    /// <summary>
    /// IsMotion is true as soon as one frame exists, even before MotionGif or MotionVideo has been
    /// set. ShareFile then skips the motion cases and falls back to FinalImage, then to the last
    /// raw photo, and finally to "" when RawPhotos is empty. For example, with two frames,
    /// MotionGif set, video requested and MotionVideo still empty, it returns FinalImage.
    /// </summary>
    public bool IsMotion => MotionFrames.Count > 0;

    /// What the email and QR should carry: the motion GIF or video once there is one,
    /// else the finished image, else the last photo captured.
    public string ShareFile(bool video) => (IsMotion, video)
        switch {
            (true,  false) when MotionGif != ""   => MotionGif,
            (true,  true)  when MotionVideo != "" => MotionVideo,
            _ when FinalImage != ""               => FinalImage,
            _                                     => RawPhotos.LastOrDefault() ?? "",
        };
}
/// <summary>
/// A rectangle in coordinates normalised to the screen. Contains includes the edges,
/// so a tap exactly on a border is a hit.
/// </summary>
public readonly record struct NRect(float X, float Y, float W, float H)
{
    /// <summary>
    /// A rectangle with negative W or H contains no point, because x cannot be both at least X and
    /// at most X + W. For example, NRect(0.25, 0.5, 0.25, 0.25) contains the corner (0.5, 0.75) but
    /// not (0.51, 0.75).
    /// </summary>
    public bool Contains(float x, float y) => x >= X && x <= X + W && y >= Y && y <= Y + H;
    /// <summary>
    /// This is the midpoint of the two edges on each axis. For example, NRect(0.25, 0.5, 0.25,
    /// 0.25) has its centre at (0.375, 0.625).
    /// </summary>
    public (float X, float Y) Centre => (X + W / 2, Y + H / 2);
}
/// <summary>
/// As a record, two buttons are equal only when the label, the rectangle and the OnTap delegate are
/// all equal. Hit-testing uses Rect in the same normalised coordinates as NRect.Contains.
/// </summary>
public sealed record ScreenButton(string Label, NRect Rect, Action OnTap);
